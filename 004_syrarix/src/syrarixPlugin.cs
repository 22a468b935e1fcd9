using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Timers;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.UI;
using Timer = System.Timers.Timer;
using Command = Rhino.Commands.Command;

namespace syrarix
{
    public class ObjectManagementEventArgs : EventArgs
    {
        public bool BaseMeshChanged { get; set; }
        public bool AnalysisMeshChanged { get; set; }
        public bool EmitterChanged { get; set; }
        public bool DomainChanged { get; set; }
        public bool DynamicTransformChanged { get; set; }
        public Guid[] ChangedObjectIds { get; set; } = Array.Empty<Guid>();
        public Guid[] DeletedObjectIds { get; set; } = Array.Empty<Guid>();
        /// <summary>
        /// Null arrays count as empty here. RhinoObjectsChangedEventArgs.HasChanges does not allow
        /// for that.
        /// </summary>
        public bool HasObjectChanges => (ChangedObjectIds?.Length ?? 0) > 0
            || (DeletedObjectIds?.Length ?? 0) > 0;
    }

    public class RhinoObjectsChangedEventArgs : EventArgs
    {
        public Guid[] ChangedObjectIds { get; set; } = Array.Empty<Guid>();
        public Guid[] DeletedObjectIds { get; set; } = Array.Empty<Guid>();
        /// <summary>
        /// This throws if either array has been set to null.
        /// </summary>
        public bool HasChanges => ChangedObjectIds.Length > 0 || DeletedObjectIds.Length > 0;
    }

    public class SyrarixObjectUserData : UserData
    {
        public bool Visible { get; set; }
        public bool IsBaseMesh { get; set; }
        public Guid Membership { get; set; }

        public override string Description => "syrarixUserData";
        /// <summary>
        /// Duplicated objects keep their visibility, base-mesh flag and membership. A source of any
        /// other type leaves this instance unchanged.
        /// </summary>
        protected override void OnDuplicate(UserData source)
        {
            if (source is not SyrarixObjectUserData userData)
                return;

            Visible = userData.Visible;
            IsBaseMesh = userData.IsBaseMesh;
            Membership = userData.Membership;
        }
    }

    internal static class SyrarixVersion
    {
        public static string Current => GetCurrentVersion();

        private static string GetCurrentVersion()
        {
            var assembly = typeof(SyrarixPlugin).Assembly;
            // The informational version is preferred, and the assembly version is used only when
            // it normalizes to null or blank.
            var informationalVersion = NormalizeDisplayVersion(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
            if (!string.IsNullOrWhiteSpace(informationalVersion))
                return informationalVersion;

            var version = assembly.GetName().Version;
            if (version != null)
                return FormatVersion(version);

            // The result is an empty string when neither version is available.
            return string.Empty;
        }

        private static string NormalizeDisplayVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return null;

            var trimmed = version.Trim();
            // Build metadata after '+' is dropped, so "1.2.3+abc" becomes "1.2.3".
            var withoutMetadata = trimmed.Split('+')[0];
            // A string that does not parse, such as "1.2.3-beta", is returned as it is.
            if (!Version.TryParse(withoutMetadata, out var parsedVersion))
                return withoutMetadata;

            return FormatVersion(parsedVersion);
        }

        private static string FormatVersion(Version version)
        {
            // Build is -1 when the version has only two components.
            if (version.Build < 0)
                return $"{version.Major}.{version.Minor}";

            if (version.Revision <= 0)
                return $"{version.Major}.{version.Minor}.{version.Build}";

            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
    }
}
