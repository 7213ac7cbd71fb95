/*
 * Names the three scan modes: within, between, or against a reference.
 */
namespace PhotoDupeSearch.Core;
public enum ScanMode { WithinSources, BetweenSources, AgainstReference }
