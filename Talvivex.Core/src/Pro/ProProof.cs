namespace Talvivex.Pro;

/// <summary>Proof of a Pro purchase: which kind it is and its value.</summary>
public sealed record ProProof(string Kind, string Value)
{
    /// <summary>The kind for a Microsoft Store purchase.</summary>
    public const string MicrosoftStoreKind = "microsoft";
}
