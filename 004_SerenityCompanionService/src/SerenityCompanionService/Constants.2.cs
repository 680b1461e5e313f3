using System;

namespace SerenityCompanionService {
    static class Constants {
        
        public static string Version = "";

        public static class EnvironmentSettings {
            /// <summary>
            /// Host name only, with no scheme or path.
            /// </summary>
            public const string DefaultEndpoint = "api.companion-service.example";
        }

        public static class Settings {              
            /// <summary>
            /// Backslashes are escaped, and the path names no hive, so whoever opens it picks one.
            /// </summary>
            public const string RegistrySubKey = "SOFTWARE\\DorlaDex Systems\\Serenity Companion";
            public const string TerminalServiceInfo = "TerminalServiceInfo";
            public const string TerminalServiceEndpoint = "TerminalServiceEndpoint";
            public const string ActivateServiceEndpoint = "ActivateServiceEndpoint";
        }        
    }
}
