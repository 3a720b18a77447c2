/*
 * Tests the container browser. A two-layer container is created, opened as a browse session, and
 * then listed, partly extracted, staged for dragging, and edited into a new container. BrowseNew
 * builds every fixture the same way and returns the TestFiles root, the paths and the session,
 * which the test must dispose. Edits go through a ContainerEditPlan taken from the session and
 * consumed by RewriteContainerAsync. The tests check the tree the rewrite produces, that the
 * source container stays unchanged, that undo steps back one change at a time, and that an added
 * file changed afterwards is refused.
 */
using LockBox.Licensing;

namespace LockBox.Tests;

public class BrowserTests
{
    /// <summary>
    /// Creates a container from the standard source with layers k1 then k2, and opens a browse
    /// session with the same keys in creation order. Both the files and the session belong to the
    /// caller.
    /// </summary>
    private static async Task<(TestFiles Files, string Source, string Container, ContainerBrowseSession Session)> BrowseNew()
    {
        var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("box.lbx");
        CreateContainerRequest request = TestFiles.Request(source, container, ("AesCtrHmacSha512-512-512", "k1"), ("AesGcm-256", "k2"));
        await LockBoxContainerService.CreateContainerAsync(request);
        ContainerBrowseSession session = await LockBoxContainerService.BrowseContainerAsync(new BrowseContainerRequest
        {
            ContainerPath = container,
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = ["k1", "k2"],
            LicenseEdition = LicenseEdition.Professional
        });
        return (files, source, container, session);
    }

    [Fact]
    public async Task BrowseListsTheTreeAndExtractsJustTheSelectedFolder()
    {
        var (files, _, _, session) = await BrowseNew();
        using (files)
        using (session)
        {
            // Items come in path order with a trailing slash on folders, and the empty folder is
            // listed as its own entry.
            Assert.Equal(["docs/", "docs/data.bin", "docs/empty/", "readme.txt"], session.Items.Select(item => item.EntryPath));
            // The second item shows how an entry path splits into parent path and display name,
            // with the file's byte size as MakeSource wrote it.
            Assert.Equal(("docs/", "data.bin", 70_000L), (session.Items[1].ParentPath, session.Items[1].DisplayName, session.Items[1].Size));

            await LockBoxContainerService.ExtractSelectedBrowserItemsAsync(session, ["docs/"], files.Path("picked"));
            // Selecting a folder extracts its whole subtree, empty folders included, and nothing
            // outside it; Tree keys carry no trailing slash.
            Assert.Equal(["docs", "docs/data.bin", "docs/empty"], TestFiles.Tree(files.Path("picked")).Keys);

            IReadOnlyList<string> staged = await LockBoxContainerService.StageBrowserItemsForDragAsync(session, ["readme.txt", "docs/data.bin"], files.Path("drag"));
            // Staging keeps each item's folder path under the target. The result is sorted before
            // comparing so that this check does not depend on order.
            Assert.Equal([files.Path("drag", "docs", "data.bin"), files.Path("drag", "readme.txt")], staged.Order());
            // Unsorted, staged[0] is readme.txt, the first path asked for, whose content is this
            // text.
            Assert.Equal("hello container", File.ReadAllText(staged[0]));
        }
        // Checked after the using block, so the session's temp directory is shown to be removed on
        // dispose.
        Assert.False(Directory.Exists(session.TempDirectoryPath));
    }

    [Fact]
    public async Task EditedTreeIsRewrittenToANewContainerThatOpensToExactlyIt()
    {
        var (files, source, container, session) = await BrowseNew();
        using (files)
        using (session)
        {
            File.WriteAllText(files.Path("added.txt"), "added");
            // The plan starts from the session's listing; its changes apply only to the output
            // written later.
            ContainerEditPlan plan = await LockBoxContainerService.CreateBrowserEditPlanAsync(session, container);
            plan.AddPath(files.Path("added.txt"), "docs/");
            // A rename can also move: readme.txt ends up inside docs/empty/ under a new name.
            plan.Rename("readme.txt", "docs/empty/moved.txt");
            plan.Remove(["docs/data.bin"]);
            Assert.True(plan.HasChanges);
            LockBoxContainerService.CheckBrowserEditSpace(plan);

            // Kept to prove that the rewrite writes only to OutputContainerPath and leaves the
            // source container byte for byte the same.
            byte[] original = File.ReadAllBytes(container);
            ContainerRewriteResult result = await LockBoxContainerService.RewriteContainerAsync(new RewriteContainerRequest
            {
                ContainerPath = container,
                OutputContainerPath = files.Path("edited.lbx"),
                MasterPassword = "master pass",
                LayerKeysInOriginalOrder = ["k1", "k2"],
                Changes = plan,
                LicenseEdition = LicenseEdition.Professional
            });
            // Two files remain, the added file and the moved readme, because data.bin was removed.
            Assert.Equal(2, result.Verification.FileCount);
            Assert.Equal(original, File.ReadAllBytes(container));

            await LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
            {
                ContainerPath = result.OutputContainerPath,
                OutputFolderPath = files.Path("out"),
                MasterPassword = "master pass",
                LayerKeysInOriginalOrder = ["k1", "k2"]
            });
            var tree = TestFiles.Tree(files.Path("out"));
            // docs/empty survives as a folder, now holding the moved file, and data.bin is gone.
            Assert.Equal(["docs", "docs/added.txt", "docs/empty", "docs/empty/moved.txt"], tree.Keys);
            // Tree maps each file to the Base64 of its bytes, so the moved file is compared as
            // Base64 of its original text.
            Assert.Equal(Convert.ToBase64String("hello container"u8.ToArray()), tree["docs/empty/moved.txt"]);
        }
    }

    [Fact]
    public async Task EditRulesUndoAndAChangedSourceAreEnforced()
    {
        var (files, _, container, session) = await BrowseNew();
        using (files)
        using (session)
        {
            ContainerEditPlan plan = await LockBoxContainerService.CreateBrowserEditPlanAsync(session, container);
            // An entry path that climbs out of the root with .. is refused.
            Assert.Throws<InvalidDataException>(() => plan.Rename("readme.txt", "../x"));
            // A folder cannot be moved into one of its own subfolders.
            Assert.Throws<InvalidDataException>(() => plan.Rename("docs/", "docs/empty/inner"));
            // Refused renames leave nothing to undo.
            Assert.False(plan.CanUndo);

            // Removing a folder removes everything under it, so only readme.txt is left.
            plan.Remove(["docs/"]);
            Assert.Equal(["readme.txt"], plan.Items.Select(item => item.EntryPath));
            File.WriteAllText(files.Path("late.txt"), "first");
            plan.AddPath(files.Path("late.txt"), null);
            // Each Undo reverses only the last change: first the add, then the folder removal,
            // which brings the listing back to the session's.
            Assert.True(plan.Undo());
            Assert.Equal(["readme.txt"], plan.Items.Select(item => item.EntryPath));
            Assert.True(plan.Undo());
            Assert.Equal(session.Items.Select(item => item.EntryPath), plan.Items.Select(item => item.EntryPath));

            plan.AddPath(files.Path("late.txt"), null);
            // Changing the file after adding it makes the rewrite fail with the source-changed
            // message.
            File.WriteAllText(files.Path("late.txt"), "changed");
            var refused = await Assert.ThrowsAsync<IOException>(() => LockBoxContainerService.RewriteContainerAsync(new RewriteContainerRequest
            {
                ContainerPath = container,
                OutputContainerPath = files.Path("edited.lbx"),
                MasterPassword = "master pass",
                LayerKeysInOriginalOrder = ["k1", "k2"],
                Changes = plan,
                LicenseEdition = LicenseEdition.Professional
            }));
            Assert.Equal(Localization.Translate("BrowserEditSourceChanged"), refused.Message);
            // A refused rewrite leaves no output container behind.
            Assert.False(File.Exists(files.Path("edited.lbx")));
        }
    }
}
