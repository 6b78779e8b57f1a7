// Stand-in for the SimpleFileBrowser asset (in-game file dialog): the dialog's answer comes from the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public enum PickMode { Files, Folders, FilesAndFolders }

        public class Filter
        {
            public readonly string name;
            public readonly string[] extensions;

            public Filter(string name, params string[] extensions)
            {
                this.name = name;
                this.extensions = extensions ?? Array.Empty<string>();
            }

            public override string ToString() => name + " (" + string.Join(", ", extensions) + ")";
        }

        static Filter[] _filters = Array.Empty<Filter>();
        static string[] _excluded = Array.Empty<string>();

        static FileBrowser()
        {
            FrameRunner.WorldReset += () =>
            {
                SetFilters(true);
                DefaultFilter = null;
                _excluded = Array.Empty<string>();
                Success = IsOpen = AllowMultiSelection = false;
                Result = null;
                Title = null;
            };
        }

        public static bool Success { get; private set; }
        public static string[] Result { get; private set; }
        public static bool IsOpen { get; private set; }

        // What the dialog shows, for the host's display.
        public static IReadOnlyList<Filter> Filters => _filters;
        public static bool ShowAllFilesFilter { get; private set; } = true;
        public static string DefaultFilter { get; private set; }
        public static IReadOnlyList<string> ExcludedExtensions => _excluded;
        public static bool AllowMultiSelection { get; private set; }
        public static string Title { get; private set; }

        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters)
        {
            ShowAllFilesFilter = showAllFilesFilter;
            _filters = filters ?? Array.Empty<Filter>();
        }

        public static void SetDefaultFilter(string defaultFilter) => DefaultFilter = defaultFilter;

        public static void SetExcludedExtensions(params string[] excludedExtensions) => _excluded = excludedExtensions ?? Array.Empty<string>();

        /// <summary>Opens the dialog; the returned instruction keeps a coroutine waiting until the host answers.</summary>
        public static CustomYieldInstruction WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            // No dialog is drawn, and pickMode, initialPath, initialFilename and loadButtonText
            // are ignored, unlike SimpleFileBrowser, which shows its dialog using them. Only this
            // state changes, and the wait ends only when HostAnswer or HostCancel is called.
            AllowMultiSelection = allowMultiSelection;
            Title = title;
            Success = false;
            Result = null;
            IsOpen = true;
            return new WaitWhileOpen();
        }

        /// <summary>Host: the user picks these paths (none = cancel) and closes the dialog.</summary>
        public static void HostAnswer(params string[] paths)
        {
            paths ??= Array.Empty<string>();
            Success = paths.Length > 0;
            Result = Success ? paths : null;
            IsOpen = false;
        }

        public static void HostCancel() => HostAnswer();

        sealed class WaitWhileOpen : CustomYieldInstruction
        {
            public override bool keepWaiting => IsOpen;
        }
    }
}
