/*
 * Turns process arguments into one startup action with a path: open a container, create one from a
 * folder, or quick-create one.
 */
namespace LockBox;

public sealed record AppStartupCommand(AppStartupCommandKind Kind, string Path)
{
    public static AppStartupCommand None { get; } = new(AppStartupCommandKind.None, "");

    public static AppStartupCommand Parse(IEnumerable<string> args)
    {
        string[] values = args.ToArray();
        if (values.Length == 0)
        {
            return None;
        }

        // A lone argument ending in .lbx, in any letter case, is opened with no flag needed.
        if (values.Length == 1 && values[0].EndsWith(".lbx", StringComparison.OrdinalIgnoreCase))
        {
            return new AppStartupCommand(AppStartupCommandKind.OpenContainer, values[0]);
        }

        // Only the first argument starting with -- is acted on, and it takes the next value as its
        // path. So "--open a.lbx" opens a.lbx, while an unknown first flag yields None even if a
        // known flag follows.
        for (int i = 0; i < values.Length; i++)
        {
            string flag = values[i];
            if (!flag.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // A flag in last place has no path after it, so nothing is done.
            if (i + 1 >= values.Length)
            {
                return None;
            }

            string path = values[i + 1];
            return flag.ToLowerInvariant() switch
            {
                "--open" => new AppStartupCommand(AppStartupCommandKind.OpenContainer, path),
                "--create-from-folder" => new AppStartupCommand(AppStartupCommandKind.CreateFromFolder, path),
                "--quick-create" => new AppStartupCommand(AppStartupCommandKind.QuickCreateFromFolder, path),
                _ => None
            };
        }

        return None;
    }
}
