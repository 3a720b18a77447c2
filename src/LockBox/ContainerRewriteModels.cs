/*
 * Carries input and output for rewriting a container into a new file. The request holds the paths,
 * master password, layer keys in original order, edit plan and edition. The result holds the
 * output path, the verification, and stamps of the old and new parts.
 */
using LockBox.Licensing;

using App.Startup;

namespace LockBox;

public sealed class RewriteContainerRequest
{
    public required string ContainerPath { get; init; }
    public required string OutputContainerPath { get; init; }
    public required string MasterPassword { get; init; }
    public IReadOnlyList<string> LayerKeysInOriginalOrder { get; init; }
    public ContainerEditPlan Changes { get; init; }
    public LicenseEdition LicenseEdition { get; init; }
}

public sealed class ContainerRewriteResult
{
    public required string OutputContainerPath { get; init; }
    public ContainerVerificationResult Verification { get; init; }
    /// <summary>
    /// These lists default to empty, so a result built without stamps never exposes null.
    /// </summary>
    internal IReadOnlyList<ContainerFileStamp> OriginalParts { get; init; } = Array.Empty<ContainerFileStamp>();
    internal IReadOnlyList<ContainerFileStamp> NewParts { get; init; } = Array.Empty<ContainerFileStamp>();
}
