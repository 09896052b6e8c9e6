namespace QuaroZa.Patcher;

/// <summary>Keys allowed to have signed a release index.</summary>
public static class TrustedKeys
{
    /// <summary>Embedded trust anchors: public keys only.</summary>
    public static readonly IReadOnlyList<TrustedKey> Keys =
    [
        new TrustedKey("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEy2dwN+qMxYZcJ5vbw7eKJuCiqobWT1mhzQczCQE6fup1tSxaa4FpZHTsJTrDHmgXgGTKMU+k7Lu9KQ9rw5yxCg==", "release key 2026-11"),
    ];
}
