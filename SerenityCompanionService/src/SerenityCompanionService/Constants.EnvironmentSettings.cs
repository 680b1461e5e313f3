/*
 * Defines the default endpoint host name as a constant nested within the partial Constants class.
 */
using System;

namespace SerenityCompanionService {
    static partial class Constants {

        public static class EnvironmentSettings {
            public const string DefaultEndpoint = "api.companion-service.example";
        }

    }
}
