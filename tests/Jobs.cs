/*
 * One test for each job of the setup program, through Main's built exe, a real Window (under
 * Xvfb) and Transaction, then the rules those jobs rest on. Each test works on its own VISE
 * folder under the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Modmee.Setup.Tests {
/// <summary>
/// Xunit makes a new instance for each test, so every test gets its own uniquely named game folder
/// under the temp folder. Dispose deletes that folder and everything in it after the test.
/// </summary>
public sealed class Jobs : IDisposable {
	/// <summary>
	/// The tests expect the output folder of the test assembly to hold Setup.exe and the payload
	/// folder. One test also builds a vise installation there.
	/// </summary>
	private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// Package is static and shared by every test, so no test may change files under its Root. The
	/// verify test copies the payload before it alters a byte.
	/// </summary>
	private static readonly Payload Package = new Payload(Path.Combine(Built, "payload"));
	/// <summary>
	/// The "N" format gives 32 hex digits without dashes. Each test instance therefore works in a
	/// folder that no other test shares.
	/// </summary>
	private readonly string game = Path.Combine(Path.GetTempPath(), "modmee-" + Guid.NewGuid().ToString("N"));

	public void Dispose() { if (Directory.Exists(game)) Directory.Delete(game, true); }

	/// <summary>
	/// Makes a VISE folder with an old core, optionally vise-menu.asi and a manifest naming version.
	/// </summary>
	private static string Vise(string folder, string version, bool menu) {
		Directory.CreateDirectory(Path.Combine(folder, "plugins"));
		File.WriteAllText(Path.Combine(folder, "vise_core.dll"), "old core");
		if (menu) File.WriteAllText(Path.Combine(folder, "plugins", "vise-menu.asi"), "old menu");
		// With a null version no manifest is written. The manifest declares windows-x64; the
		// platform test overwrites it with another platform.
		if (version != null) File.WriteAllText(Path.Combine(folder, "vise-bundle.json"), "{\"platform\":\"windows-x64\",\"core_library\":\"vise_core.dll\",\"version\":\"" + version + "\",\"target_build\":\"1.0.2.1\",\"schema\":\"vise.bundle_manifest.v1\"}");
		// The full path is returned so it can be compared exactly with the path text the window
		// shows.
		return Path.GetFullPath(folder);
	}
	/// <summary>
	/// Whether the target file holds the payload file of that key.
	/// </summary>
	private static bool Holds(string root, string key) {
		// Keys begin with a top folder such as editor or runtime. Dropping everything through the
		// first slash maps "editor/plugins/modmee_editor.asi" to root/plugins/modmee_editor.asi. A
		// key with no slash gives IndexOf -1, so the whole key is used.
		string target = Path.Combine(root, key.Substring(key.IndexOf('/') + 1));
		// A missing target counts as not held, and the && means Hash is only called on a file that
		// exists.
		return File.Exists(target) && Files.Hash(target) == Files.Hash(Path.Combine(Package.Root, key));
	}
	/// <summary>
	/// The window's controls in the order it adds them: 4 path, 6 summary, 7 detail, 8 upgrade,
	/// 9 note, 10 undo, 11 install.
	/// </summary>
	private static Control Shown(Window window, int index) { return window.Controls[index]; }

	/// <summary>
	/// Runs the copied exe under mono with --verify and returns its exit code. WaitForExit has no
	/// timeout, so a hanging exe also hangs the test.
	/// </summary>
	private int Verify(string folder) {
		using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Setup.exe") + "\" --verify") { UseShellExecute = false })) {
			process.WaitForExit();
			return process.ExitCode;
		}
	}

	[Fact]
	public void VerifyExitsZeroOnTheIntactPayloadAndOneAfterAByteChanges() {
		foreach (var file in Directory.GetFiles(Package.Root, "*", SearchOption.AllDirectories)) {
			// The substring keeps the relative part, starting with its separator, so the same tree
			// is rebuilt under game/payload.
			string copy = Path.Combine(game, "payload") + file.Substring(Package.Root.Length);
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(file, copy);
		}
		// Setup.exe is placed beside the copied payload so that --verify checks the copy and
		// leaves the shared Package alone.
		File.Copy(Path.Combine(Built, "Setup.exe"), Path.Combine(game, "Setup.exe"));
		Assert.Equal(0, Verify(game));
		// Appending one byte changes the core library's content, so verification must now fail
		// with exit code 1.
		File.AppendAllText(Path.Combine(game, "payload", "runtime", "vise_core.dll"), "x");
		Assert.Equal(1, Verify(game));
	}

	[Fact]
	public void WindowWithoutFolderFindsTheInstallationBesideTheProgram() {
		// A null folder makes the window look beside the program. The folder lies outside game, so
		// finally deletes it even when an assertion fails.
		string root = Vise(Path.Combine(Built, "vise"), "0.5.0", true);
		try {
			using (var window = new Window(Package, null)) {
				Assert.Equal(root, Shown(window, 4).Text);
				Assert.Equal("VISE    /    VISE 0.5.0", Shown(window, 6).Text);
			}
		} finally { Directory.Delete(root, true); }
	}

	[Fact]
	public void WindowWithFolderSelectsOneListsSeveralAndShowsTheError() {
		string root = Vise(Path.Combine(game, "vise"), "0.5.0", true);
		// With game as the folder, its single vise subfolder is found and selected. A path that
		// does not exist puts the error in the detail control.
		using (var window = new Window(Package, game)) Assert.Equal(root, Shown(window, 4).Text);
		using (var window = new Window(Package, Path.Combine(game, "missing"))) Assert.Equal("Folder not found.", Shown(window, 7).Text);
		// A second installation without a manifest makes two found, so the window selects neither
		// and asks the user to choose.
		Vise(Path.Combine(game, "bin"), null, true);
		using (var window = new Window(Package, game)) {
			Assert.Equal("  No installation selected", Shown(window, 4).Text);
			Assert.Equal("Select one of the detected installations", Shown(window, 6).Text);
		}
	}

	[Fact]
	public void PreviewShowsKindVersionUpgradeBoxAndInstallCount() {
		string root = Vise(Path.Combine(game, "vise"), "0.5.0", true);
		using (var window = new Window(Package, root)) {
			Assert.Equal("Older runtime. Custom characters need VISE hook support.", Shown(window, 7).Text);
			// Version 0.5.0 counts as older, so the upgrade box is enabled. Checking it changes
			// the install button's caption.
			Assert.True(Shown(window, 8).Enabled);
			Assert.Equal("Install Modmee", Shown(window, 11).Text);
			((CheckBox)Shown(window, 8)).Checked = true;
			Assert.Equal("Install with VISE update", Shown(window, 11).Text);
		}
		// After an install with update, the window reads version 0.6.2 and disables both the
		// upgrade box and the install button.
		new Transaction(Package, root).Install(true);
		using (var window = new Window(Package, root)) {
			Assert.Equal("VISE    /    VISE 0.6.2", Shown(window, 6).Text);
			Assert.False(Shown(window, 8).Enabled);
			Assert.Equal("Already up to date", Shown(window, 11).Text);
			Assert.False(Shown(window, 11).Enabled);
		}
	}

	[Fact]
	public void InstallWritesEditorFilesAndBacksUpChangedTargets() {
		string root = Vise(game, "0.5.0", true);
		File.WriteAllText(Path.Combine(root, "plugins", "modmee_editor.asi"), "old editor");
		// Install returns its backup folder inside Modmee-backups. The editor target already
		// existed with other content, so its old text is expected in 0.bak. Without the update,
		// vise_core.dll keeps its old content.
		string backup = new Transaction(Package, root).Install(false);
		Assert.Equal(Path.Combine(root, "Modmee-backups"), Path.GetDirectoryName(backup));
		Assert.True(File.Exists(Path.Combine(backup, "installed.txt")));
		Assert.Equal("old editor", File.ReadAllText(Path.Combine(backup, "0.bak")));
		Assert.True(Holds(root, "editor/plugins/modmee_editor.asi"));
		Assert.Equal("old core", File.ReadAllText(Path.Combine(root, "vise_core.dll")));
	}

	[Fact]
	public void InstallWithUpdateWritesRuntimeAndOnlyExistingPlugins() {
		// Only full has vise-menu.asi. With the update, the runtime plugin must be written to full
		// but not created in bare.
		string full = Vise(Path.Combine(game, "full"), "0.5.0", true), bare = Vise(Path.Combine(game, "bare"), "0.5.0", false);
		new Transaction(Package, full).Install(true);
		new Transaction(Package, bare).Install(true);
		foreach (var key in new[] { "runtime/vise_core.dll", "runtime/vise-bundle.json", "runtime/plugins/vise-menu.asi" }) Assert.True(Holds(full, key));
		Assert.True(Holds(bare, "runtime/vise_core.dll"));
		Assert.False(File.Exists(Path.Combine(bare, "plugins", "vise-menu.asi")));
	}

	[Fact]
	public void UndoStepsBackThroughInstalls() {
		string root = Vise(game, "0.5.0", true);
		var transaction = new Transaction(Package, root);
		transaction.Install(false);
		transaction.Install(true);
		// Each Undo takes the newest backup from Last. The first Undo reverts the update and keeps
		// the editor. The second removes the editor file the first install added, after which Last
		// is null.
		transaction.Undo(transaction.Last());
		Assert.Equal("old core", File.ReadAllText(Path.Combine(root, "vise_core.dll")));
		Assert.True(Holds(root, "editor/plugins/modmee_editor.asi"));
		transaction.Undo(transaction.Last());
		Assert.False(File.Exists(Path.Combine(root, "plugins", "modmee_editor.asi")));
		Assert.Null(transaction.Last());
	}

	[Fact]
	public void InterruptedInstallBlocksInstallsUntilRecovered() {
		string root = Vise(game, "0.5.0", true);
		var transaction = new Transaction(Package, root);
		string backup = transaction.Install(false);
		// Renaming installed.txt to pending.txt makes the backup look like an install that stopped
		// part way. Further installs throw until that backup is undone.
		File.Move(Path.Combine(backup, "installed.txt"), Path.Combine(backup, "pending.txt"));
		Assert.True(transaction.Interrupted());
		Assert.Contains("Recover", Assert.Throws<IOException>(() => transaction.Install(false)).Message);
		transaction.Undo(transaction.Last());
		Assert.False(transaction.Interrupted());
		Assert.False(File.Exists(Path.Combine(root, "plugins", "modmee_editor.asi")));
	}

	[Fact]
	public void ManifestForAnotherPlatformIsRefused() {
		string root = Vise(game, "0.5.0", true);
		// A manifest for linux-x64 makes the Installation constructor throw InvalidDataException.
		File.WriteAllText(Path.Combine(root, "vise-bundle.json"), "{\"platform\":\"linux-x64\",\"core_library\":\"vise_core.dll\"}");
		Assert.Throws<InvalidDataException>(() => new Installation(root));
	}

	[Fact]
	public void PathOutsideOrAtTheRootIsRefused() {
		string root = Vise(game, null, true);
		// "../x" leads outside the root and "." is the root itself, and Files.At refuses both.
		Assert.Throws<IOException>(() => Files.At(root, "../x"));
		Assert.Throws<IOException>(() => Files.At(root, "."));
	}

	[Fact]
	public void UndoKeepsATargetEditedSinceTheInstall() {
		string root = Vise(game, null, true);
		var transaction = new Transaction(Package, root);
		transaction.Install(false);
		// The target changed after the install, so Undo must throw and leave the user's edit in
		// place.
		File.WriteAllText(Path.Combine(root, "plugins", "modmee_editor.asi"), "my edit");
		Assert.Throws<IOException>(() => transaction.Undo(transaction.Last()));
		Assert.Equal("my edit", File.ReadAllText(Path.Combine(root, "plugins", "modmee_editor.asi")));
	}

	[Fact]
	public void SecondWriterIsRefusedWhileTheLockIsHeld() {
		string root = Vise(game, null, true);
		Directory.CreateDirectory(Path.Combine(root, "Modmee-backups"));
		// While this write handle on writer.lock is open, Install must throw, and no editor file
		// may appear.
		using (new FileStream(Path.Combine(root, "Modmee-backups", "writer.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
			Assert.Throws<IOException>(() => new Transaction(Package, root).Install(false));
		Assert.False(File.Exists(Path.Combine(root, "plugins", "modmee_editor.asi")));
	}
}
}
