namespace LINQPad;

/// <summary>The edition that the program's licence gives, from lowest to highest.</summary>
public enum AppEdition
{
	Free, Pro, Developer, Premium, Enterprise
}
