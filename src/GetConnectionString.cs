/// <summary>
/// Delegate type for a parameterless callback that returns a connection string.
/// </summary>
public delegate string GetConnectionString();
