/*
 * Builds a deletion plan from folder rules and later deletes a chosen subset of it. Scan resolves
 * each rule's roots through PathGuard, pulls files lazily from Walk, filters them, and records
 * size, write time and file identity for each kept file. Delete accepts only files that appear
 * unchanged in a complete plan less than 30 minutes old. Before each deletion it re-validates the
 * path and compares the file with its recorded state.
 */
namespace JALLAZO.Core;
using System.Collections.Generic; using System.ComponentModel; using System.IO; using System.IO.Enumeration; using System.Linq;
using static NativeFile; using static System.IO.Path; using static System.StringComparison;
public sealed record ScanIssue(string Path,string Reason);
public sealed record CleanupRule(string Id,string Name,IReadOnlyList<string> Roots,bool Recursive,IReadOnlyList<string>? Extensions,IReadOnlyList<string>? FileNamePatterns,int MinimumAgeDays);
/// <summary>
/// FileId and VolumeId come from Identity at scan time, and they take part in record equality when
/// Delete checks approval.
/// </summary>
public sealed record PlannedFile(string RuleId,string Root,string Path,long Bytes,DateTime ModifiedUtc,ulong FileId,uint VolumeId);
public sealed record CleanupPlan(DateTime CreatedUtc,IReadOnlyList<PlannedFile> Files,IReadOnlyList<ScanIssue> Issues,bool Complete);
public sealed record CleanupResult(int Deleted,long Bytes,int Skipped,IReadOnlyList<ScanIssue> Issues);
/// <summary>
/// Paths that are blank, relative, or use the \\?\ or \\.\ prefixes are rejected before any
/// normalisation happens.
/// </summary>
public static class PathGuard{public static string Root(string path){if(string.IsNullOrWhiteSpace(path)||!IsPathFullyQualified(path)||path.StartsWith(@"\\?\")||path.StartsWith(@"\\.\"))throw new IOException("An ordinary absolute folder path is required.");
// A trailing separator is trimmed, so "C:\Temp\" becomes "C:\Temp". A bare "C:\" trims to "C:",
// which equals its own root, so it throws.
var full=TrimEndingDirectorySeparator(GetFullPath(path));if(full.Equals(TrimEndingDirectorySeparator(GetPathRoot(full)!),OrdinalIgnoreCase))throw new IOException("A drive or share root cannot be a cleanup target.");CheckAncestors(full);return full;}
/// <summary>
/// The loop climbs from the path to the drive root; GetDirectoryName returns null at the root,
/// which ends it. Ancestors that do not exist are ignored, but any reparse point on the way throws.
/// </summary>
public static void CheckAncestors(string path){for(var directory=GetFullPath(path);!string.IsNullOrEmpty(directory);directory=GetDirectoryName(directory)){try{if(File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Reparse points / cloud placeholders are excluded: "+directory);}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}}
/// <summary>
/// The separator is appended before the prefix test, so "C:\Temp2\a" does not pass for root
/// "C:\Temp", and the root itself does not pass either.
/// </summary>
public static void Child(string root,string path){root=Root(root);var full=GetFullPath(path);if(!full.StartsWith(root+DirectorySeparatorChar,OrdinalIgnoreCase))throw new IOException("Target escaped the approved folder.");CheckAncestors(full);}}
public sealed class CleanupEngine{public const int FileLimit=200_000;
public CleanupPlan Scan(IEnumerable<CleanupRule> rules,CancellationToken token,IProgress<string>? progress=null){var files=new List<PlannedFile>();var issues=new List<ScanIssue>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var complete=true;
// The filters run in this order: extension (GetExtension includes the dot, and a null list allows
// any), name pattern, attributes, age, duplicates, limit, hard links. For example, with
// MinimumAgeDays 7, a file written 3 days ago is skipped. The seen set makes the first rule win
// for a path. When the limit is hit, break leaves only the current root.
foreach(var rule in rules){token.ThrowIfCancellationRequested();progress?.Report(rule.Name);foreach(var raw in rule.Roots){try{var root=PathGuard.Root(raw);if(!Directory.Exists(root))continue;foreach(var path in Walk(root,issues,token,rule.Recursive)){if(rule.Extensions is not null&&!rule.Extensions.Contains(GetExtension(path),StringComparer.OrdinalIgnoreCase))continue;if(rule.FileNamePatterns is {}patterns&&!patterns.Any(pattern=>FileSystemName.MatchesSimpleExpression(pattern.AsSpan(),GetFileName(path).AsSpan(),true)))continue;var info=new FileInfo(path);try{if((info.Attributes&(FileAttributes.System|FileAttributes.ReparsePoint|FileAttributes.Offline))!=0){issues.Add(new(path,"Linked, offline or system file excluded."));continue;}if(info.LastWriteTimeUtc>DateTime.UtcNow.AddDays(-rule.MinimumAgeDays))continue;if(!seen.Add(info.FullName))continue;if(files.Count>=FileLimit){complete=false;issues.Add(new(root,"Safety limit reached; narrow the selection."));break;}var identity=Identity(info.FullName);if(identity.Links!=1){issues.Add(new(path,"Hard link excluded."));continue;}files.Add(new(rule.Id,root,info.FullName,info.Length,info.LastWriteTimeUtc,identity.Id,identity.Volume));}catch(Exception e)when(e is IOException or UnauthorizedAccessException or Win32Exception){issues.Add(new(path,e.Message));}}}catch(Exception e)when(e is IOException or UnauthorizedAccessException or ArgumentException){issues.Add(new(raw,e.Message));}}}
return new(DateTime.UtcNow,files,issues,complete);}
/// <summary>
/// Depth-first traversal on an explicit stack. Because this is an iterator, the Root check runs
/// only when enumeration starts. Directories that are reparse points or offline are reported
/// instead of entered.
/// </summary>
public static IEnumerable<string> Walk(string root,List<ScanIssue> issues,CancellationToken token,bool recursive=true){var pending=new Stack<string>();pending.Push(PathGuard.Root(root));while(pending.Count>0){token.ThrowIfCancellationRequested();var directory=pending.Pop();string[] entries;try{PathGuard.CheckAncestors(directory);entries=Directory.GetFileSystemEntries(directory);}catch(Exception e)when(e is IOException or UnauthorizedAccessException){issues.Add(new(directory,e.Message));continue;}foreach(var path in entries){token.ThrowIfCancellationRequested();FileAttributes attributes;try{attributes=File.GetAttributes(path);}catch(Exception e)when(e is IOException or UnauthorizedAccessException){issues.Add(new(path,e.Message));continue;}if(attributes.HasFlag(FileAttributes.ReparsePoint)||attributes.HasFlag(FileAttributes.Offline))issues.Add(new(path,"Link/cloud placeholder excluded."));else if(attributes.HasFlag(FileAttributes.Directory)){if(recursive)pending.Push(path);}else yield return path;}}}
/// <summary>
/// The approved set relies on record equality, so every field of a selected entry must match the
/// planned one.
/// </summary>
public CleanupResult Delete(CleanupPlan plan,IEnumerable<PlannedFile> selected,CancellationToken token,IProgress<string>? progress=null){if(!plan.Complete)throw new IOException("The scan was truncated. Narrow the selection and analyze again.");if(DateTime.UtcNow-plan.CreatedUtc>TimeSpan.FromMinutes(30))throw new IOException("Analysis expired. Analyze again.");var approved=plan.Files.ToHashSet();var issues=new List<ScanIssue>();var deleted=0;var skipped=0;long bytes=0;
// Duplicate selections by path are processed once. Cancellation ends the loop with an issue rather
// than an exception.
foreach(var file in selected.DistinctBy(f=>f.Path,StringComparer.OrdinalIgnoreCase)){if(token.IsCancellationRequested){issues.Add(new("Operation","Cancelled; completed deletions cannot be undone."));break;}
// This throw sits outside the try, so it ends the whole call; files deleted before it stay
// deleted.
if(!approved.Contains(file))throw new IOException("File is absent from the approved analysis.");
// Length and UTC write time must equal the scanned values exactly. Any failure here counts as
// skipped instead of stopping the loop.
try{PathGuard.Child(file.Root,file.Path);progress?.Report(file.Path);var info=new FileInfo(file.Path);if(!info.Exists||info.Length!=file.Bytes||info.LastWriteTimeUtc!=file.ModifiedUtc)throw new IOException("File changed since analysis; analyze again.");DeleteExact(file);deleted++;bytes+=file.Bytes;}catch(Exception e)when(e is IOException or UnauthorizedAccessException or Win32Exception){skipped++;issues.Add(new(file.Path,e.Message));}}
return new(deleted,bytes,skipped,issues);}}
