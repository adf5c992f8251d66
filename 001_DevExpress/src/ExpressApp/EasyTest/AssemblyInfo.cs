namespace DevExpress.ExpressApp.EasyTest {
    static class AssemblyInfo {
        public const string VersionShort = "24.1";
        public const string Version = "24.1.3.0";
        public const string FileVersion = "24.1.3.0";
    }
}
