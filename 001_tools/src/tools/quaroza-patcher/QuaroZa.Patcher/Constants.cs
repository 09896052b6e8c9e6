namespace QuaroZa.Patcher;

/// <summary>Payload encodings a release file may use.</summary>
public static class Encodings
{
    public const string Zstd = "zstd", None = "none";
}
