namespace LINQPad.Runtime.Tests;

/// <summary>Lets a test find this assembly.</summary>
public class EntryPointFixtureMarker { }
