namespace LockBox;

/// <summary>
/// Encryption scheme of a profile. The profile table and the decrypt code name some schemes
/// differently; those names share one value, so a table profile reaches its decrypt branch.
/// </summary>
public enum CryptoProfileKind
{
    Gcm,
    AesGcm = Gcm,
    Ccm,
    ChaCha20Poly1305,
    AesCbcHmac,
    AesCtrHmac,
    ModernAesCtrHmac = AesCtrHmac,
    TwofishCtrHmac,
    ModernTwofishCtrHmac = TwofishCtrHmac,
    SerpentCtrHmac,
    ModernSerpentCtrHmac = SerpentCtrHmac,
    BlockCipherCtrHmac,
    OtherClassic = BlockCipherCtrHmac
}

public enum SizeUnit
{
    MB,
    Megabytes = MB,
    GB,
    Gigabytes = GB
}

public enum ContainerScheduleFrequency
{
    Once,
    Every30Minutes,
    Hourly,
    Every2Hours,
    Every3Hours,
    Every6Hours,
    Every9Hours,
    Every12Hours,
    Every18Hours,
    Daily,
    Every2Days,
    Every3Days,
    Every5Days,
    Weekly,
    Every2Weeks,
    Monthly,
    Every2Months,
    Every3Months,
    Every6Months,
    Every9Months,
    Yearly
}

public enum ScheduledContainerTaskState
{
    Scheduled,
    Running,
    Succeeded,
    Failed
}

public enum AppStartupCommandKind
{
    None,
    OpenContainer,
    CreateFromFolder,
    QuickCreateFromFolder
}

public sealed class LanguageOption
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    public override string ToString() => Name;
}

public static class ContainerCrypto
{
    /// <summary>
    /// Metadata version of a password container; a random-key container is written as version 2.
    /// </summary>
    public const int FormatVersion = 1;
}
