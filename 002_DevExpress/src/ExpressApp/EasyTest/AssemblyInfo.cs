namespace DevExpress.ExpressApp.EasyTest {
    using System;

    // ReSharper disable InconsistentNaming
    static class AssemblyInfo {
        public const String VersionShort = "25.1";
        public const String Version = VersionShort + ".15.0";
        public const String FileVersion = VersionShort + ".15.0";
    }
}
