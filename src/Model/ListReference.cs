namespace WelveTra.Core.Model;

/// <summary>
/// A class to represent a list in Word document with the numbering ID and the level (0-8)
/// </summary>
public sealed record ListReference(int NumberingId, int Level);
