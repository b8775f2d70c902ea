/// <summary>
/// Seasons Spring to Winter, with None as the zero default.
/// </summary>
public enum Season { None, Spring, Summer, Autumn, Winter }
