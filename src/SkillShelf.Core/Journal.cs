/*
 * Store runs each library operation under an exclusive lock file and keeps a crash-recoverable
 * journal of its changes. Run loads state.json, saves the original state text in transaction.json,
 * and only then runs the caller's action. Inside that action, ReplaceLink and ReplaceFile add and
 * flush an undo entry before each filesystem change. On success the new state is written and the
 * journal deleted. On failure, or on the next Run after a crash, Recover undoes the entries newest
 * first and restores the saved state. Editor saves check content hashes so that neither saving nor
 * recovery overwrites a file that was changed outside the editor.
 */
using System.IO;namespace SkillShelf.Core;
/// <summary>
/// Recovery restores Backup when it exists and otherwise deletes Path if nothing was there before;
/// a non-null ReplacementHash sends the entry to RecoverEditorEntry instead.
/// </summary>
public sealed class UndoEntry{public string Path{get;set;}="";public string Backup{get;set;}="";public string? NewTarget{get;set;}public bool HadOriginal{get;set;}public bool IsFile{get;set;}public string? ReplacementHash{get;set;}public string? Temporary{get;set;}public string? ManagedRoot{get;set;}}
/// <summary>
/// State holds the exact state.json text read before the operation, and recovery writes it back.
/// </summary>
public sealed class Journal{public string State{get;set;}="";public List<UndoEntry> Entries{get;set;}=[];}
public sealed class Store
{
    /// <summary>
    /// journal is non-null only while Run is executing an action, so the replace methods use it as
    /// proof that the lock is held.
    /// </summary>
    public Paths Paths{get;} Journal? journal;
    public Store(Paths paths){Paths=paths;}
    public string StateFile=>Path.Combine(Paths.Root,"state.json");
    string JournalFile=>Path.Combine(Paths.Root,"transaction.json");
    public async Task<T> Run<T>(Func<LibraryState,Task<T>> action,CancellationToken token=default)
    {
        Directory.CreateDirectory(Paths.Root);FileStream? gate=null;
        // FileShare.None makes the lock exclusive. Failed attempts 0 to 99 wait 100 ms each; the
        // IOException from attempt 100 is not caught, so the caller fails after about ten seconds.
        for(var attempt=0;gate==null;attempt++){token.ThrowIfCancellationRequested();try{gate=new FileStream(Path.Combine(Paths.Root,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException) when(attempt<100){await Task.Delay(100,token);}}
        // Recover runs under the lock before state is read, so a crashed operation is rolled back
        // first; held releases the lock when Run exits, including on the rethrow path.
        using var held=gate;Recover();
        var text=File.Exists(StateFile)?File.ReadAllText(StateFile):Json.Write(new LibraryState());
        var state=Json.Read<LibraryState>(text);if(state.Version!=1)throw new InvalidDataException("This bank requires a newer SkillBank.");
        // The journal reaches disk before the action runs, so a crash partway through still leaves
        // the pre-operation state to restore.
        journal=new(){State=text}; Flush();
        // State is written before the journal is deleted; a crash between the two leaves the
        // journal, and the next Run rolls the operation back.
        try{var result=await action(state);state.Activity=state.Activity.TakeLast(100).ToList();Files.AtomicWrite(StateFile,Json.Write(state));File.Delete(JournalFile);journal=null;return result;}
        catch{Recover();journal=null;throw;}
    }
    /// <summary>
    /// The JSON round trip returns a detached copy, so changes by the caller do not reach the
    /// instance that Run saves.
    /// </summary>
    public Task<LibraryState> Read()=>Run(s=>Task.FromResult(Json.Read<LibraryState>(Json.Write(s))));
    /// <summary>
    /// Each flush happens after an entry is appended and before its change, so recovery knows about
    /// every change that may have started.
    /// </summary>
    void Flush()=>Files.AtomicWrite(JournalFile,Json.Write(journal!));
    public void ReplaceLink(string path,string? target,bool adopt=false)
    {
        if(journal==null)throw new InvalidOperationException("Operation must hold the store lock.");
        // Without adopt, an existing path is replaced only if it is a link whose target, resolved
        // against the link's own folder, lies under Paths.Root. A plain folder has no link target
        // and is refused.
        if(Files.Exists(path)&&!adopt){var t=new DirectoryInfo(path).LinkTarget;if(!(t!=null&&Path.GetFullPath(t,Path.GetDirectoryName(path)!).StartsWith(Paths.Root+Path.DirectorySeparatorChar,StringComparison.Ordinal)))throw new IOException("An unmanaged item occupies "+path+"; it was left unchanged.");}
        var entry=new UndoEntry{Path=path,Backup=Path.Combine(Paths.Root,"backups",Guid.NewGuid().ToString("N")),NewTarget=target,HadOriginal=Files.Exists(path)};journal.Entries.Add(entry);Flush();
        Directory.CreateDirectory(Path.GetDirectoryName(entry.Backup)!);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var old=new DirectoryInfo(path).LinkTarget;
        // An existing link is backed up as a new link to the same target. A replacement link is
        // built beside it and swapped in with AtomicLink.Replace, and the finally block removes
        // that temporary link if it is still there.
        if(entry.HadOriginal&&old!=null){Directory.CreateSymbolicLink(entry.Backup,old);if(target==null)Directory.Delete(path);else{var t=path+"."+Guid.NewGuid().ToString("N")+".link";Directory.CreateSymbolicLink(t,target);try{AtomicLink.Replace(t,path);}finally{if(Files.Exists(t))Directory.Delete(t);}}return;}
        // An adopted real folder is moved into backups intact so recovery can move it back.
        if(entry.HadOriginal)Directory.Move(path,entry.Backup);if(target!=null)Directory.CreateSymbolicLink(path,target);
    }
    public void ReplaceFile(string path,string content)
    {
        if(journal==null)throw new InvalidOperationException("Store lock required.");
        // With no ReplacementHash, recovery restores this backup unconditionally, or deletes the
        // new file if there was no original.
        var entry=new UndoEntry{Path=path,Backup=Path.Combine(Paths.Root,"backups",Guid.NewGuid().ToString("N")),HadOriginal=File.Exists(path),IsFile=true};
        journal.Entries.Add(entry);Flush();Directory.CreateDirectory(Path.GetDirectoryName(entry.Backup)!);if(entry.HadOriginal)File.Move(path,entry.Backup);Files.AtomicWrite(path,content);
    }
    public void ReplaceFile(string path,byte[] content,string expectedHash,string managedRoot)
    {
        if(journal==null)throw new InvalidOperationException("Store lock required.");
        ValidateEditorRoot(managedRoot);
        using var parent=EditorDirectory.Open(Paths.Root,managedRoot,path);
        var original=parent.Read(parent.FileName)??throw new IOException("The original file is no longer available.");
        var actual=BytesHash(original.Bytes);
        // expectedHash is the hash from when the editor loaded the file, so any edit made since
        // then stops the save before anything is journaled.
        if(actual!=expectedHash)throw new IOException("This file changed outside the editor. Reload it before saving; your draft is still available.");
        var backup=Path.Combine(Paths.Root,"backups",Guid.NewGuid().ToString("N"));
        // ReplacementHash lets recovery revert only if the file still holds exactly these bytes.
        var entry=new UndoEntry{Path=path,Backup=backup,HadOriginal=true,IsFile=true,ReplacementHash=BytesHash(content),Temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp",ManagedRoot=managedRoot};
        journal.Entries.Add(entry);Flush();Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        using var backupParent=EditorDirectory.OpenBackup(Paths.Root,backup);
        var backupPartial=backupParent.FileName+".partial";var temporaryName=Path.GetFileName(entry.Temporary)!;
        try
        {
            backupParent.WriteNew(backupPartial,original.Bytes,original.Mode);
            // The backup is first written as .partial, read back, and compared with the original
            // hash, and the original is checked again. Only then is it renamed, so the final
            // backup name only ever holds a verified copy.
            if(backupParent.Read(backupPartial) is not {} copied||BytesHash(copied.Bytes)!=actual||(parent.Read(parent.FileName)is not {} current||BytesHash(current.Bytes)!=actual))
                throw new IOException("This file changed outside the editor. Reload it before saving; your draft is still available.");
            backupParent.Replace(backupPartial,backupParent.FileName);
            // If the original is replaced after the durable pre-image exists, restore can remove our new file safely.
            parent.WriteNew(temporaryName,content,original.Mode);
            // This second check just before the rename narrows the window in which an external
            // edit could be lost.
            if(parent.Read(parent.FileName)is not {} final||BytesHash(final.Bytes)!=actual)
                throw new IOException("This file changed outside the editor. Reload it before saving; your draft is still available.");
            parent.Replace(temporaryName,parent.FileName);
        }
        finally{backupParent.TryDelete(backupPartial);parent.TryDelete(temporaryName);}
    }
    void ValidateEditorRoot(string root)
    {
        // The root's parent must be exactly Paths.Root/snapshots, and snapshots must not itself be
        // a link. For example, snapshots/abc passes, but snapshots/abc/sub fails because its
        // parent is abc.
        var parent=Path.GetFullPath(Path.Combine(Paths.Root,"snapshots"));
        if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(root)),parent,StringComparison.Ordinal)||new DirectoryInfo(parent).LinkTarget!=null)
            throw new InvalidDataException("The managed skill directory is not available safely.");
    }
    static string BytesHash(byte[] bytes)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// FileHash streams from disk, and BytesHash hashes bytes in memory; both give uppercase hex
    /// SHA-256, so their results can be compared.
    /// </summary>
    static string FileHash(string path){using var f=File.OpenRead(path);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f));}
    void Recover()
    {
        // No journal means the last operation either finished or was already recovered.
        if(!File.Exists(JournalFile))return;
        var j=Json.Read<Journal>(File.ReadAllText(JournalFile));var degraded=new List<string>();
        // Entries are undone in reverse order. If one path was replaced twice, the later backup is
        // restored first and the first backup, which holds the true original, is restored last.
        foreach(var item in j.Entries.AsEnumerable().Reverse())
        {
            // Editor entries report problems as messages instead of throwing, so the rest of the
            // rollback still runs.
            if(item.ReplacementHash!=null){var degradation=RecoverEditorEntry(item);if(degradation!=null)degraded.Add(degradation);continue;}
            var backupPartial=item.Backup+".partial";if(item.IsFile&&item.ReplacementHash!=null&&File.Exists(backupPartial))File.Delete(backupPartial);var temporary=item.Temporary;if(temporary?.Length>0&&File.Exists(temporary))File.Delete(temporary);
            // If a backup exists, whatever is now at the path is removed and the backup is moved
            // back. Otherwise, when nothing existed before, a created file, or a link that still
            // points at the recorded target, is deleted.
            if(Files.Exists(item.Backup)&&(item.ReplacementHash==null||(File.Exists(item.Path)&&new FileInfo(item.Path).LinkTarget==null&&FileHash(item.Path)==item.ReplacementHash))){if(Files.Exists(item.Path))Files.Delete(item.Path);if(item.IsFile)File.Move(item.Backup,item.Path);else Directory.Move(item.Backup,item.Path);}
            else if(!item.HadOriginal&&Files.Exists(item.Path)&&(item.IsFile||new DirectoryInfo(item.Path).LinkTarget==item.NewTarget))Files.Delete(item.Path);
        }
        // Messages about retained backups are added to the restored state's Activity so the user
        // can see them.
        if(degraded.Count==0)Files.AtomicWrite(StateFile,j.State);
        else{var s=Json.Read<LibraryState>(j.State);foreach(var m in degraded)Log(s,m);Files.AtomicWrite(StateFile,Json.Write(s));}
        // The journal is deleted last, so a crash during recovery makes the next Run repeat it.
        File.Delete(JournalFile);
    }
    /// <summary>
    /// Returns null when the file was restored or there was nothing to restore, and a message when
    /// the backup was kept.
    /// </summary>
    string? RecoverEditorEntry(UndoEntry item)
    {
        var backup=Path.GetFullPath(item.Backup);
        try
        {
            // The backup is durable and outlives its original directory handle; open it independently.
            using var backupParent=EditorDirectory.OpenBackup(Paths.Root,backup);
            backupParent.TryDelete(backupParent.FileName+".partial");
            if(string.IsNullOrEmpty(item.ManagedRoot))throw new IOException("The managed skill folder is unavailable.");
            ValidateEditorRoot(item.ManagedRoot);
            using var parent=EditorDirectory.Open(Paths.Root,item.ManagedRoot,item.Path);
            // Old sidecars may use a deterministic name. New ones are child names under this same descriptor.
            var temporary=item.Temporary is {Length:>0}t&&string.Equals(Path.GetDirectoryName(item.Temporary),Path.GetDirectoryName(item.Path),StringComparison.Ordinal)&&item.Temporary.StartsWith(item.Path+".",StringComparison.Ordinal)
                ?Path.GetFileName(item.Temporary)!:parent.FileName+"."+Path.GetFileName(backup)+".restore.tmp";
            parent.TryDelete(temporary);
            var restored=backupParent.Read(backupParent.FileName);
            // A missing backup means the save never got past writing it, so the original was never
            // replaced.
            if(restored==null)return null;
            var current=parent.Read(parent.FileName);
            // The file is reverted only if it still holds the editor's bytes; otherwise someone
            // else's file would be overwritten.
            if(current==null||BytesHash(current.Value.Bytes)!=item.ReplacementHash)
                return "Editor recovery retained backup "+backup+": the file was changed or deleted externally.";
            try{
                parent.WriteNew(temporary,restored.Value.Bytes,restored.Value.Mode);
                if(parent.Read(parent.FileName) is not {} mutable||BytesHash(mutable.Bytes)!=item.ReplacementHash)
                    return "Editor recovery retained backup "+backup+": the file changed during recovery.";
                parent.Replace(temporary,parent.FileName);
                // The backup is deleted only after the restored content has been renamed into
                // place.
                backupParent.TryDelete(backupParent.FileName);
            }
            finally{parent.TryDelete(temporary);}
            return null;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException or PlatformNotSupportedException)
        {
            // Never discard another writer's file. The durable backup remains for manual recovery.
            return "Editor recovery retained backup "+backup+": the skill folder changed or could not be opened safely.";
        }
    }
    /// <summary>
    /// Each snapshot gets a new folder directly under snapshots, which is the layout
    /// ValidateEditorRoot accepts as a managed root.
    /// </summary>
    public string Snapshot(string folder){var path=Path.Combine(Paths.Root,"snapshots",Guid.NewGuid().ToString("N"));Files.Copy(folder,path);return path;}
    /// <summary>
    /// Entries are stamped with local time in the short general format, and Run keeps only the
    /// newest 100.
    /// </summary>
    public static void Log(LibraryState state,string message)=>state.Activity.Add($"{DateTimeOffset.Now:g}  {message}");
}
