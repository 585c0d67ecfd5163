namespace DataRecoveryPro.Core.Updates;

/// <param name="Version">The version that was replaced.</param>
/// <param name="ExePath">Its executable, in the Previous folder. Also what a rollback copies in.</param>
public sealed record PreviousProgram(System.Version Version, string ExePath)
{
	public string VersionText => Version.ToString(3);
}

/// <summary>
/// Lets someone who just took an update go back to the version it replaced.
/// </summary>
public static class ProgramRollback
{
	/// <summary>Next to the program.</summary>
	public const string FolderName = "Previous";

	public const string VersionFileName = "version.txt";

	// Used beside the program and inside the Previous folder, both on the same volume, so a move is a rename, not a copy.
	private const string IncomingSuffix = ".incoming";
	private const string OutgoingSuffix = ".outgoing";

	/// <summary>
	/// What is there to go back to, or <c>null</c>. Needs both the executable and its version file in the Previous folder.
	/// </summary>
	public static PreviousProgram? Find(string programPath)
	{
		var previousFolder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(programPath) ?? "", FolderName);
		var exe = System.IO.Path.Combine(previousFolder, System.IO.Path.GetFileName(programPath));
		var versionFile = System.IO.Path.Combine(previousFolder, VersionFileName);

		if (!System.IO.File.Exists(exe) || !System.IO.File.Exists(versionFile)) return null;

		string text;
		try { text = System.IO.File.ReadAllText(versionFile).Trim(); }
		catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { return null; }

		if (!System.Version.TryParse(text, out var version)) return null;
		return new PreviousProgram(Normalise(version), exe);
	}

	/// <summary>
	/// Whether <paramref name="previous"/> is strictly older than <paramref name="current"/>, never the build already installed.
	/// </summary>
	public static bool CanGoBack(PreviousProgram? previous, System.Version current) =>
		previous is not null && previous.Version < Normalise(current);

	/// <summary>
	/// The swap itself, or throws.
	///
	/// The previous executable is copied in beside the program and checked, then the two trade places: the installed one
	/// moves into the Previous folder and the copy takes its name. A failure before the copy is in place puts the installed
	/// one back and throws; a failure while recording the replaced build afterwards is ignored.
	/// </summary>
	/// <param name="installedVersion">The version being replaced, recorded as what the Previous folder holds after the swap.</param>
	public static void SwapIn(string programPath, PreviousProgram previous, System.Version installedVersion)
	{
		var dir = System.IO.Path.GetDirectoryName(programPath) ?? throw new System.ArgumentException("No folder.", nameof(programPath));
		var folder = System.IO.Path.Combine(dir, FolderName);
		var incoming = programPath + IncomingSuffix;
		var outgoing = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(programPath) + OutgoingSuffix);

		DeleteIfThere(incoming);
		System.IO.File.Copy(previous.ExePath, incoming);

		// A copy that is empty or cut short is never put in as the program.
		if (new System.IO.FileInfo(incoming).Length != new System.IO.FileInfo(previous.ExePath).Length)
		{
			DeleteIfThere(incoming);
			throw new System.IO.IOException("The previous version could not be copied in full.");
		}

		DeleteIfThere(outgoing);

		try { System.IO.File.Move(programPath, outgoing); }
		catch { DeleteIfThere(incoming); throw; }

		try { System.IO.File.Move(incoming, programPath); }
		catch
		{
			System.IO.File.Move(outgoing, programPath);
			DeleteIfThere(incoming);
			throw;
		}

		// The replaced program and its version become what can be gone back to.
		try
		{
			System.IO.File.Delete(previous.ExePath);
			System.IO.File.Move(outgoing, previous.ExePath);
			System.IO.File.WriteAllText(System.IO.Path.Combine(folder, VersionFileName), Normalise(installedVersion).ToString(3));
		}
		catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
		{
			// The program itself is in place; what is kept is left as it is.
		}
	}

	// 1.12.0 and 1.12.0.0 do not compare equal, so versions are brought to three parts before they are compared or saved.
	private static System.Version Normalise(System.Version v) =>
		new(v.Major, System.Math.Max(0, v.Minor), System.Math.Max(0, v.Build));

	private static void DeleteIfThere(string path)
	{
		if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
	}
}
