/*
 * Guards skill editing and snapshot handling on disk. EditorDirectory opens a chain of directory
 * descriptors from the store root down to a file's parent without following links. It records the
 * parent's resolved path and rechecks it around reads, creates and renames, so a moved folder
 * aborts the operation. Files walks skill folders in ordinal order into path-to-bytes maps that
 * feed hashing, copying and text diffs, and parses SKILL.md frontmatter for a name and
 * description. AtomicLink puts a link over an existing path with one kernel rename.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using YamlDotNet.Serialization;

namespace SkillShelf.Core;

/// <summary>Editor file handle created from an initial descriptor pinned to the managed root.</summary>
internal sealed class EditorDirectory : IDisposable
{
    private const int ReadOnly = 0;
    private const int WriteOnly = 1;
    /// <summary>
    /// root is the store directory descriptor. parent is the target folder's descriptor, and it is
    /// the same handle as root when the target sits directly in the store, which is why Dispose
    /// checks reference equality.
    /// </summary>
    private readonly SafeFileHandle root;
    private readonly SafeFileHandle parent;
    /// <summary>
    /// The store's resolved path plus each folder name walked in OpenStorePath. EnsureAttached
    /// compares the parent's live resolved path against it.
    /// </summary>
    private readonly string expectedParent;

    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)]
    private static extern int openat(int directory, string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)]
    private static extern int renameat(int oldDirectory, string oldName, int newDirectory, string newName);
    [DllImport("libc", SetLastError = true)] private static extern int unlinkat(int directory, string name, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int fstat(int file, byte[] info);
    [DllImport("libc", SetLastError = true)] private static extern int fchmod(int file, uint mode);
    [DllImport("libc", SetLastError = true)]
    private static extern int fgetattrlist(int file, ref AttributeList attributes, byte[] value, nuint size, ulong options);
    [DllImport("libc", SetLastError = true)]
    private static extern long readlink(string path, byte[] value, nuint size);

    private static bool Darwin => OperatingSystem.IsMacOS();
    // Linux on Arm numbers these two flags differently: there the x86 values mean large-file and direct I/O.
    private static bool Arm => RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm;
    private static int NoFollow => Darwin ? 0x0100 : Arm ? 0x00008000 : 0x00020000;
    private static int DirectoryFlag => Darwin ? 0x00100000 : Arm ? 0x00004000 : 0x00010000;
    private static int CloseOnExec => Darwin ? 0x01000000 : 0x00080000;
    private static int NonBlock => Darwin ? 0x0004 : 0x00000800;
    private static int Create => Darwin ? 0x0200 : 0x00000040;
    private static int Exclusive => Darwin ? 0x0800 : 0x00000080;

    public string FileName { get; }
    /// <summary>
    /// Raw descriptor for the libc calls; checked throws if the handle value does not fit in an
    /// int.
    /// </summary>
    private int ParentFd => checked((int)parent.DangerousGetHandle());

    private EditorDirectory(SafeFileHandle root, SafeFileHandle parent, string expectedParent, string fileName) =>
        (this.root, this.parent, this.expectedParent, FileName) = (root, parent, expectedParent, fileName);

    /// <summary>
    /// Accepts only a managed root whose parent folder is exactly store/snapshots, and a target
    /// strictly below that root, then opens it relative to the store. A fullPath equal to the root
    /// gives the relative path "." and is rejected.
    /// </summary>
    public static EditorDirectory Open(string storeRoot, string managedRoot, string fullPath)
    {
        var store = Path.GetFullPath(storeRoot);
        var root = Path.GetFullPath(managedRoot);
        if (!string.Equals(Path.GetDirectoryName(root), Path.Combine(store, "snapshots"), StringComparison.Ordinal))
            throw new InvalidDataException("The managed skill directory is not available safely.");
        var relativePath = Path.GetRelativePath(root, Path.GetFullPath(fullPath));
        if (Path.IsPathRooted(relativePath) || relativePath.Split(Path.DirectorySeparatorChar).Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("A file path must stay inside the skill.");
        return OpenStorePath(store, fullPath);
    }

    /// <summary>
    /// Only direct children of store/backups pass; a deeper path fails the parent comparison.
    /// </summary>
    public static EditorDirectory OpenBackup(string storeRoot, string fullPath)
    {
        var store = Path.GetFullPath(storeRoot);
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(fullPath)), Path.Combine(store, "backups"), StringComparison.Ordinal))
            throw new InvalidDataException("The backup location is not available safely.");
        return OpenStorePath(store, fullPath);
    }

    /// <summary>
    /// For store /s and fullPath /s/snapshots/x/a/b.md, parts is [snapshots, x, a, b.md]: the first
    /// three are opened one by one as folders, and b.md becomes FileName.
    /// </summary>
    private static EditorDirectory OpenStorePath(string storeRoot, string fullPath)
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Safe skill editing currently supports macOS and Linux.");
        var store = Path.GetFullPath(storeRoot);
        var target = Path.GetFullPath(fullPath);
        var relativePath = Path.GetRelativePath(store, target);
        if (Path.IsPathRooted(relativePath) || relativePath.Split(Path.DirectorySeparatorChar).Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("A file path must stay inside the skill.");
        var parts = relativePath.Split(Path.DirectorySeparatorChar);

        // NoFollow here affects only the last component of the store path. Earlier links are
        // followed, and ResolvedPath records where the descriptor actually lands.
        var rootFd = open(store, ReadOnly | DirectoryFlag | NoFollow | CloseOnExec);
        if (rootFd < 0) throw Error("The managed skill directory cannot be opened safely.");
        var root = new SafeFileHandle(rootFd, true);
        SafeFileHandle? parent = null;
        try
        {
            var resolved = ResolvedPath(rootFd);
            var directory = rootFd;
            // Each folder is opened relative to the previous descriptor with NoFollow, so a
            // component swapped for a link makes openat fail instead of being followed. The
            // previous intermediate handle is disposed once the next is open; root is never
            // disposed here.
            foreach (var part in parts.SkipLast(1))
            {
                var fd = openat(directory, part, ReadOnly | DirectoryFlag | NoFollow | CloseOnExec, 0);
                if (fd < 0) throw Error("A skill folder changed or is a symbolic link. Refresh before saving.");
                var next = new SafeFileHandle(fd, true);
                parent?.Dispose(); parent = next; directory = fd;
                resolved = Path.Combine(resolved, part);
            }
            // A target directly in the store walks no folders, so root doubles as the parent.
            parent ??= root;
            var opened = new EditorDirectory(root, parent, resolved, parts[^1]);
            // Verifies the path right after opening. On failure the catch releases both handles
            // before rethrowing.
            opened.EnsureAttached();
            return opened;
        }
        catch { if (parent is not null && !ReferenceEquals(parent, root)) parent.Dispose(); root.Dispose(); throw; }
    }

    /// <summary>
    /// Throws once the parent folder has been renamed, moved or reached through a different path,
    /// because its live resolved path no longer equals expectedParent.
    /// </summary>
    public void EnsureAttached()
    {
        if (!string.Equals(ResolvedPath(ParentFd), expectedParent, StringComparison.Ordinal))
            throw new IOException("The skill folder moved or changed while saving. Refresh before trying again.");
    }

    public (byte[] Bytes, UnixFileMode Mode)? Read(string name)
    {
        ValidateName(name); EnsureAttached();
        // NonBlock keeps the open from blocking on a special file such as a FIFO before GetMode
        // rejects it.
        var file = openat(ParentFd, name, ReadOnly | NoFollow | CloseOnExec | NonBlock, 0);
        if (file < 0)
        {
            var error = Marshal.GetLastPInvokeError();
            // Failure code 2 returns null instead of throwing; every other failure is an
            // IOException.
            return error == 2 ? null : throw new IOException("The skill file cannot be opened safely.", new Win32Exception(error));
        }
        using var descriptor = new SafeFileHandle(file, true);
        // Checked before any read, so directories and special files never reach the stream.
        var mode = GetMode(file);
        using var stream = new FileStream(descriptor, FileAccess.Read);
        using var output = new MemoryStream();
        var chunk = new byte[8192]; int count;
        while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            // The check runs before writing each chunk. A file exactly at the limit is accepted,
            // and one byte more throws.
            if (output.Length + count > Library.MaxEditorFileBytes)
                throw new InvalidDataException("This file exceeds the 20 MiB editor limit.");
            output.Write(chunk, 0, count);
        }
        // A second check after reading catches a folder moved during the read.
        EnsureAttached(); return (output.ToArray(), mode);
    }

    public void WriteNew(string name, byte[] bytes, UnixFileMode mode)
    {
        ValidateName(name); EnsureAttached();
        // Create with Exclusive fails when the name already exists, even as a dangling link, so an
        // existing entry is never overwritten.
        var file = openat(ParentFd, name, WriteOnly | Create | Exclusive | NoFollow | CloseOnExec, 0x180);
        if (file < 0) throw Error("Unable to create a temporary skill file safely.");
        using var descriptor = new SafeFileHandle(file, true);
        try
        {
            using var stream = new FileStream(descriptor, FileAccess.Write);
            stream.Write(bytes);
            // Data reaches storage before the permission change and before any later rename
            // exposes the file.
            stream.Flush(flushToDisk: true);
            // Preserve POSIX permission bits, including execute bits.
            if (fchmod(file, (uint)mode) != 0) throw Error("Unable to preserve the skill file permissions.");
            // A failure here still goes through the catch, which removes the newly created name.
            EnsureAttached();
        }
        catch { TryDelete(name); throw; }
    }

    /// <summary>
    /// Both names resolve inside the same verified folder descriptor, and an existing newName is
    /// replaced in one rename.
    /// </summary>
    public void Replace(string oldName, string newName)
    {
        ValidateName(oldName); ValidateName(newName); EnsureAttached();
        if (renameat(ParentFd, oldName, ParentFd, newName) != 0) throw Error("Unable to save the skill file safely.");
    }

    /// <summary>
    /// Skips EnsureAttached. A missing name (failure code 2) counts as success.
    /// </summary>
    public void TryDelete(string name)
    {
        ValidateName(name);
        if (unlinkat(ParentFd, name, 0) != 0 && Marshal.GetLastPInvokeError() != 2) throw Error("Unable to remove a temporary skill file.");
    }

    /// <summary>
    /// Reads the mode field from a raw stat buffer at an offset picked by platform and
    /// architecture. The low twelve bits kept are the permission, setuid, setgid and sticky bits
    /// that UnixFileMode uses.
    /// </summary>
    private static UnixFileMode GetMode(int fd)
    {
        var buffer = new byte[256];
        if (fstat(fd, buffer) != 0) throw Error("Unable to inspect the skill file.");
        var mode = Darwin ? BitConverter.ToUInt16(buffer, 4)
            : RuntimeInformation.ProcessArchitecture == Architecture.X64 ? BitConverter.ToUInt32(buffer, 24) : BitConverter.ToUInt32(buffer, 16);
        if ((mode & 0xF000) != 0x8000) throw new InvalidDataException("Only regular files can be opened in the skill editor.");
        return (UnixFileMode)(mode & 0x0fff);
    }

    /// <summary>Resolve the exact parent object identity, not just its original path, before and after I/O.</summary>
    private static string ResolvedPath(int fd)
    {
        var buffer = new byte[4096];
        // On macOS the path comes from getattrlist with the full-path attribute, requested by
        // descriptor.
        if (Darwin)
        {
            var request = new AttributeList { BitmapCount = 5, Common = 0x08000000 }; // ATTR_BIT_MAP_COUNT and ATTR_CMN_FULLPATH.
            if (fgetattrlist(fd, ref request, buffer, (nuint)buffer.Length, 0) != 0)
                throw Error("Unable to verify the skill folder location.");
            // The reply holds a 4-byte total length, then the path's attrreference: a signed
            // offset measured from the reference itself at byte 4, then a length that counts the
            // trailing NUL. For offset 8 and length 10, the path occupies bytes 12 to 21, byte 21
            // must be NUL, and 9 bytes are decoded.
            var reference = checked(4 + BitConverter.ToInt32(buffer, 4));
            var length = checked((int)BitConverter.ToUInt32(buffer, 8));
            if (reference < 12 || length < 1 || reference + length > buffer.Length || buffer[reference + length - 1] != 0)
                throw new IOException("Unable to verify the skill folder location.");
            return Encoding.UTF8.GetString(buffer, reference, length - 1);
        }

        // readlink on the descriptor's /proc entry gives the kernel's current path. It writes no
        // NUL, so a count that fills the buffer may be truncated and is refused.
        var count = readlink("/proc/self/fd/" + fd, buffer, (nuint)buffer.Length);
        if (count < 0 || count >= buffer.Length) throw Error("Unable to verify the skill folder location.");
        return Encoding.UTF8.GetString(buffer, 0, checked((int)count));
    }

    /// <summary>
    /// Allows a single name inside the parent folder only: no separators, no NUL, no dot names.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0)
            throw new InvalidDataException("A file path must stay inside the skill.");
    }

    /// <summary>
    /// Reads the last P/Invoke error, so it must be built right after the failing call with no
    /// other native call in between.
    /// </summary>
    private static IOException Error(string message) =>
        new(message, new Win32Exception(Marshal.GetLastPInvokeError()));

    /// <summary>
    /// Skips the parent when it is root, so the shared handle is released once.
    /// </summary>
    public void Dispose() { if (!ReferenceEquals(parent, root)) parent.Dispose(); root.Dispose(); }

    /// <summary>Mirrors attrlist.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeList
    {
        /// <summary>
        /// Sequential layout mirrors attrlist: two 16-bit fields followed by five 32-bit attribute
        /// groups.
        /// </summary>
        public ushort BitmapCount, Reserved;
        public uint Common, Volume, Directory, File, Fork;
    }
}

public static class Files
{
    /// <summary>
    /// Rejects empty segments, so "a//b" and a trailing slash fail. The separator added to the
    /// prefix check excludes a sibling such as /r2 under root /r, and also excludes the root
    /// itself.
    /// </summary>
    public static string SafeChild(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(p => p is ".." or "." or ""))
            throw new InvalidDataException("A file path must stay inside the skill.");
        // GetFullPath does not resolve symlinks.
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : throw new InvalidDataException("Path escapes the skill.");
    }

    /// <summary>
    /// Builds a map from forward-slash relative paths to file contents, with a running byte total
    /// shared across the recursive walk.
    /// </summary>
    public static Dictionary<string, byte[]> ReadTree(string root)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        void Walk(string dir)
        {
            foreach (var p in Directory.EnumerateFileSystemEntries(dir).Order(StringComparer.Ordinal))
            {
                // These names are skipped at every depth.
                var name = Path.GetFileName(p); if (name is ".git" or "node_modules" or ".complete") continue;
                var info = new FileInfo(p);
                // Any link is rejected before Directory.Exists could follow it into another
                // folder.
                if (info.LinkTarget != null) throw new InvalidDataException($"Internal symlink requires manual handling: {p}");
                if (Directory.Exists(p)) Walk(p); else {
                    // This check runs before reading. With 19 MiB already read, a 2 MiB file
                    // exceeds the remaining 1 MiB and throws without being read.
                    if (info.Length > 20 * 1024 * 1024 - total) throw new InvalidDataException("Skill exceeds the 20 MB snapshot limit.");
                    var bytes = File.ReadAllBytes(p); total += bytes.Length;
                    // Repeats the limit on the bytes actually read, in case a file grew after its
                    // length was taken.
                    if (total > 20 * 1024 * 1024) throw new InvalidDataException("Skill exceeds the 20 MB snapshot limit.");
                    result.Add(Path.GetRelativePath(root, p).Replace('\\', '/'), bytes);
                }
            }
        }
        Walk(root); return result;
    }

    /// <summary>
    /// Each entry is framed as path, NUL, length, NUL, then contents. The length marks where one
    /// file's bytes end and the next path begins. Outside Windows the file mode is also hashed, so
    /// a permission change alters the result.
    /// </summary>
    public static string Hash(string root)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (p, b) in ReadTree(root))
        {
            sha.AppendData(Encoding.UTF8.GetBytes(p + "\0" + b.Length + "\0")); sha.AppendData(b);
            if (!OperatingSystem.IsWindows()) sha.AppendData(Encoding.UTF8.GetBytes(((int)File.GetUnixFileMode(Path.Combine(root, p))).ToString()));
        }
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>
    /// The target may already exist, and files with the same relative path are overwritten. Writing
    /// goes through SafeChild, so keys cannot leave the target. The closing Metadata call throws if
    /// the copied SKILL.md is missing or invalid, but only after all files are written.
    /// </summary>
    public static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var (p, b) in ReadTree(source))
        {
            var output = SafeChild(target, p); Directory.CreateDirectory(Path.GetDirectoryName(output)!); File.WriteAllBytes(output, b);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(output, File.GetUnixFileMode(Path.Combine(source, p)));
        }
        Metadata(target);
    }

    public static (string Name, string Description) Metadata(string folder) => MetadataText(File.ReadAllText(Path.Combine(folder, "SKILL.md")));

    /// <summary>
    /// For "---\nname: x\n---\nbody", the search from index 4 finds "\n---" at 11, so the YAML
    /// parsed is content[4..11], "name: x".
    /// </summary>
    public static (string Name, string Description) MetadataText(string text)
    {
        var content = text.Replace("\r\n", "\n");
        if (!content.StartsWith("---\n", StringComparison.Ordinal)) throw new InvalidDataException("SKILL.md needs YAML frontmatter.");
        var end = content.IndexOf("\n---", 4, StringComparison.Ordinal);
        if (end < 0) throw new InvalidDataException("Unclosed skill frontmatter.");
        var yaml = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object?>>(content[4..end])
            ?? throw new InvalidDataException("SKILL.md needs YAML metadata.");
        // Values are taken through ToString, and missing keys become empty strings. Only the name
        // must be non-empty.
        string name = yaml.GetValueOrDefault("name")?.ToString() ?? "", desc = yaml.GetValueOrDefault("description")?.ToString() ?? "";
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\') || name is "." or "..") throw new InvalidDataException("Skill name is missing or invalid.");
        return (name, desc);
    }

    /// <summary>
    /// The temporary file sits in the same folder under a unique name, and Move with overwrite
    /// swaps it over the target in one rename.
    /// </summary>
    public static void AtomicWrite(string file, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!); var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, content); File.Move(temp, file, true);
    }

    /// <summary>
    /// The LinkTarget test also catches a link whose target is gone, which both Exists calls report
    /// as absent.
    /// </summary>
    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget != null;

    /// <summary>
    /// A path that does not exist is left alone without error.
    /// </summary>
    public static void Delete(string path)
    {
        // Never recurse through a symlink.
        if (new FileInfo(path).LinkTarget != null) Directory.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// A changed, added or removed file is shown as a whole-file swap: every old line prefixed "-
    /// ", then every new line prefixed "+ ". A missing side decodes as empty, so an added file
    /// first prints a single "- " line.
    /// </summary>
    public static string Diff(string before, string after)
    {
        var a = ReadTree(before); var b = ReadTree(after); var report = new StringBuilder();
        foreach (var path in a.Keys.Union(b.Keys).Order(StringComparer.Ordinal))
        {
            a.TryGetValue(path, out var x); b.TryGetValue(path, out var y);
            if (x is null || y is null || !x.SequenceEqual(y))
            {
                report.AppendLine($"--- {path} (current)\n+++ {path} (proposed)");
                foreach (var line in Encoding.UTF8.GetString(x ?? []).Split('\n')) report.AppendLine("- " + line);
                foreach (var line in Encoding.UTF8.GetString(y ?? []).Split('\n')) report.AppendLine("+ " + line);
            }
        }
        // Only contents are compared, so trees differing only in file modes report no changes.
        return report.Length == 0 ? "No content changes." : report.ToString();
    }
}

/// <summary>Swaps a symbolic link over an existing path in one rename(2), so the path is never missing.</summary>
public static class AtomicLink
{
    [DllImport("libc", SetLastError = true)] private static extern int rename(string oldPath, string newPath);

    // File.Move refuses a link to a folder, so the kernel call is made directly.
    public static void Replace(string temporary, string path)
    {
        // On failure, the native error code is wrapped as the inner exception.
        if (rename(temporary, path) != 0) throw new IOException("Unable to replace the link at " + path, new Win32Exception(Marshal.GetLastPInvokeError()));
    }
}
