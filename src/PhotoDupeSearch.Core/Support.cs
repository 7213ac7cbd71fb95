namespace PhotoDupeSearch.Core;
