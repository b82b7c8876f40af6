/*
 * Runs the setup program's single window. Main builds a Payload from the payload folder beside the
 * executable and verifies it, then either exits for --verify or opens the window with an optional
 * folder argument. The window fills its target list from Installation.Nearby or Installation.Find.
 * Choose and then Preview rebuild every label and button from the selected Installation and a new
 * Transaction. Preview sets last, which Apply later reads, so Apply depends on Preview having run
 * for the current selection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Modmee.Setup {
public sealed class Window : Form {
	private readonly Payload package;
	private readonly ComboBox targets = new ComboBox();
	private readonly TextBox path = new TextBox();
	private readonly CheckBox upgrade = new CheckBox();
	private readonly Label summary = new Label();
	private readonly Label detail = new Label();
	private readonly Label note = new Label();
	private readonly Button install = new Button();
	private readonly Button undo = new Button();
	private readonly Color mint = Color.FromArgb(108, 238, 196);
	private readonly Color ink = Color.FromArgb(19, 24, 33);
	private readonly Color card = Color.FromArgb(36, 46, 61);
	private readonly Color muted = Color.FromArgb(185, 199, 218);
	/// <summary>
	/// Backup reference from Transaction.Last for the selected root. When it is non-null the undo
	/// button is shown, and Apply passes it to Transaction.Undo.
	/// </summary>
	private string last;
	/// <summary>
	/// Set from Transaction.Interrupted. When true, the undo button turns into recovery, and both
	/// install and upgrade are blocked.
	/// </summary>
	private bool pending;
	/// <summary>
	/// Null whenever nothing is selected. This includes the SelectedIndex of -1 that Choose sets
	/// when the list holds zero or several items.
	/// </summary>
	private Installation Selected => targets.SelectedItem as Installation;

	public Window(Payload files, string folder) {
		package = files;
		Text = "Modmee  /  Experimental Release";
		Font = new Font("Segoe UI", 10F);
		BackColor = ink;
		ForeColor = Color.White;
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(688, 480);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		AutoScaleMode = AutoScaleMode.Dpi;
		AllowDrop = true;
		var title = new Label { Text = "Install Modmee", Font = new Font(Font.FontFamily, 23F, FontStyle.Bold) };
		Add(title, 30, 18, 400, 54);
		var badge = new Label { Text = "EXPERIMENTAL  /  0.37.0-exp.1", ForeColor = mint, TextAlign = ContentAlignment.MiddleRight };
		Add(badge, 395, 21, 257, 42);
		Add(new Label { Text = "Choose a runner or VISE folder. You can also drop the folder here.", ForeColor = muted }, 34, 83, 620, 30);
		targets.DropDownStyle = ComboBoxStyle.DropDownList;
		targets.DropDownWidth = 850;
		targets.AccessibleName = "Detected VISE installations";
		Add(targets, 34, 121, 495, 34);
		path.ReadOnly = true;
		path.BackColor = card;
		path.ForeColor = Color.White;
		path.AccessibleName = "Destination folder";
		// Uses the same bounds as the combo box. Choose makes only one of the two visible,
		// depending on how many installations were found.
		Add(path, 34, 121, 495, 34);
		var browse = new Button { Text = "Browse..." };
		Style(browse, false);
		Add(browse, 539, 116, 114, 37);
		summary.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
		Add(summary, 34, 174, 622, 32);
		detail.ForeColor = muted;
		Add(detail, 34, 210, 622, 45);
		upgrade.Text = "Also update VISE to 0.6.2";
		Add(upgrade, 34, 253, 610, 32);
		note.ForeColor = muted;
		Add(note, 34, 297, 623, 93);
		Style(install, true);
		Style(undo, false);
		Add(undo, 34, 401, 221, 47);
		Add(install, 380, 401, 273, 47);
		browse.Click += delegate {
			using (var dialog = new FolderBrowserDialog { Description = "Select a runner folder or the folder containing vise_core.dll.", ShowNewFolderButton = false }) {
				if (dialog.ShowDialog(this) == DialogResult.OK) Locate(dialog.SelectedPath);
			}
		};
		DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
		DragDrop += delegate(object s, DragEventArgs e) {
			// Only a drop of exactly one item is acted on. Dropping several folders at once is
			// ignored.
			var items = (string[])e.Data.GetData(DataFormats.FileDrop);
			if (items.Length == 1) Locate(items[0]);
		};
		// Clearing the upgrade box stops a new target from inheriting the previous choice. If the
		// box was checked, this also fires CheckedChanged, so Preview may run twice.
		targets.SelectedIndexChanged += delegate { upgrade.Checked = false; Preview(); };
		upgrade.CheckedChanged += delegate { Preview(); };
		install.Click += delegate { Apply(false); };
		undo.Click += delegate { Apply(true); };
		// Without a folder argument, candidates come from the executable's own folder and no error
		// text can appear. Otherwise Locate searches the given folder.
		if (String.IsNullOrEmpty(folder)) {
			foreach (var candidate in Installation.Nearby(AppDomain.CurrentDomain.BaseDirectory)) targets.Items.Add(candidate);
			Choose(null);
		} else Locate(folder);
	}

	private void Add(Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); Controls.Add(c); }
	private void Style(Button b, bool primary) {
		b.FlatStyle = FlatStyle.Flat;
		b.FlatAppearance.BorderSize = 0;
		b.BackColor = primary ? mint : card;
		b.ForeColor = primary ? ink : Color.White;
		b.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
	}

	/// <summary>
	/// Rebuilds the list from Installation.Find. Either the out error or an exception's message
	/// becomes the error text, which Choose shows only when no candidate was found.
	/// </summary>
	private void Locate(string folder) {
		targets.Items.Clear();
		string error = null;
		try {
			foreach (var candidate in Installation.Find(folder, out error)) targets.Items.Add(candidate);
		} catch (Exception e) { error = e.Message; }
		Choose(error);
	}
	private void Choose(string error) {
		// Only a single result is selected automatically. For example, three results leave the
		// index at -1 and show the combo box, so the user must pick one.
		targets.SelectedIndex = targets.Items.Count == 1 ? 0 : -1;
		path.Visible = targets.Items.Count < 2;
		targets.Visible = targets.Items.Count >= 2;
		path.Text = Selected == null ? "  No installation selected" : Selected.Root;
		path.SelectionStart = path.TextLength;
		path.ScrollToCaret();
		upgrade.Checked = false;
		Preview();
		// Runs after Preview because Preview overwrites detail with its default prompt.
		if (targets.Items.Count == 0 && error != null) detail.Text = error;
	}

	private void Preview() {
		var item = Selected;
		// Every control starts disabled with default text, so an early return or an exception
		// below leaves install and undo unusable.
		install.Enabled = undo.Enabled = upgrade.Enabled = false;
		undo.Visible = upgrade.Visible = false;
		undo.Text = "Undo last install";
		install.Text = "Install Modmee";
		note.Text = "Close the game before installing. Keep a separate backup of your saves.";
		summary.Text = targets.Items.Count > 1 ? "Select one of the detected installations" : "Waiting for a VISE installation";
		detail.Text = "Browse to your game runner or the folder containing vise_core.dll.";
		if (item == null) return;
		try {
			var transaction = new Transaction(package, item.Root);
			last = transaction.Last();
			pending = transaction.Interrupted();
			undo.Visible = undo.Enabled = last != null;
			undo.Text = pending ? "Recover interrupted install" : "Undo last install";
			upgrade.Visible = upgrade.Enabled = item.CanUpgrade && !pending;
			// Counts the items package.Select returns for this target and upgrade choice. A count
			// of zero disables install and labels it as already up to date.
			var count = package.Select(item, upgrade.Checked).Count;
			summary.Text = item.Kind + "    /    VISE " + item.VersionText;
			detail.Text = item.Note;
			note.Text = (upgrade.Checked ? "Updates the runtime, profiles and existing VISE plugins. " : "Keeps your installed VISE version. ") + "Settings, input files and saves stay in place. Close the game first.\r\n" + (item.HasSlots ? "Existing numbered character plugins are kept. Use a fresh slot for this build." : "Changed files are backed up in Modmee-backups.");
			// An interrupted operation replaces the note. Together with the lines around it, this
			// leaves recovery as the only enabled action.
			if (pending) {
				note.Text = "An earlier operation stopped. Close the game and use Recover to restore the previous files.";
			}
			install.Enabled = !pending && count > 0;
			install.Text = count == 0 ? "Already up to date" : upgrade.Checked ? "Install with VISE update" : "Install Modmee";
		} catch (Exception e) { detail.Text = e.Message; }
	}

	/// <summary>
	/// Restore undoes the backup held in last; otherwise the selected files are installed. Whether
	/// the user confirms, cancels or an error occurs, the finally block calls Locate on the same
	/// root, which rebuilds the list and the preview.
	/// </summary>
	private void Apply(bool restore) {
		var item = Selected;
		if (item == null) return;
		try {
			var transaction = new Transaction(package, item.Root);
			var prompt = restore
				? "Restore the previous files from this backup?\n\n" + last
				: "Apply these changes to " + item.Root + "?\n\n" + String.Join("\n", package.Select(item, upgrade.Checked).Select(Payload.Relative));
			// Button2 makes Cancel the default, so pressing Enter does not change any files.
			if (MessageBox.Show(this, prompt, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
			UseWaitCursor = true;
			string message;
			if (restore) { transaction.Undo(last); message = "Previous files restored."; }
			else {
				var backup = transaction.Install(upgrade.Checked);
				// A null backup from Install is reported as already up to date. Otherwise the
				// returned backup is shown to the user.
				message = backup == null ? "Already up to date." : "Modmee installed. Check F4, then F5 in free roam.\n\nBackup\n" + backup;
			}
			MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		} catch (Exception e) {
			MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		} finally { UseWaitCursor = false; Locate(item.Root); }
	}

	/// <summary>
	/// Returns 0 on success or after a successful --verify, and 1 when building or verifying the
	/// payload throws. A single argument other than --verify is treated as the folder to search.
	/// </summary>
	[STAThread] private static int Main(string[] args) {
		try {
			var files = new Payload(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload"));
			files.Verify();
			// Verification runs before any UI is created, so --verify checks the payload without
			// opening the window.
			if (args.Length == 1 && args[0] == "--verify") return 0;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Window(files, args.Length == 1 ? args[0] : null));
			return 0;
		} catch (Exception e) {
			// In --verify mode a failure only sets the exit code and no message box is shown.
			if (args.Length == 0 || args[0] != "--verify") MessageBox.Show(e.Message, "Modmee setup");
			return 1;
		}
	}
}
}
