namespace PageBridge.Windows;

/// <summary>An engine failure whose message is written for the user.</summary>
public sealed class BackendException(string message) : Exception(message);
