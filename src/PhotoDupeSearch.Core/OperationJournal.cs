/*
 * Declares enums for file actions, name conflicts and target layouts, plus an interface that
 * appends OperationEvent entries to a journal.
 */
using System.Text.Json;

namespace PhotoDupeSearch.Core;
public enum FileAction { Copy,Move,Recycle,Delete }
public enum ConflictPolicy { Skip,UniqueName,Ask }
public interface IOperationJournal { Task AppendAsync(OperationEvent entry, CancellationToken cancellationToken=default); }
public enum TargetLayout { Flat,PreserveRelative,SessionGroup }
