/*
 * Holds the string names the publisher uses for processing strategies, pipelines and step
 * elements. It also holds a lookup from a publish mode to its strategy name. StrategyMap resolves
 * the four interactive modes to the realtime names declared in Strategies, so callers can turn a
 * mode into a strategy name with one lookup.
 */
using System.Collections.Generic;

using uSync.Publisher.Models;

namespace uSync.Publisher.Strategies
{
    /// <summary>
    ///  Constants for the Publisher Strategy
    /// </summary>
    internal static class PublisherStrategy
    {
        /// <summary>
        /// Maps each of the four listed modes to a realtime strategy; no mode maps to a background
        /// strategy. Indexing with a mode that has no entry throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<PublishMode, string> StrategyMap = new()
        {
            { PublishMode.Push, Strategies.RealtimePush },
            { PublishMode.Pull, Strategies.RealtimePull },
            { PublishMode.SettingsPush, Strategies.RealtimeSettingsPush },
            { PublishMode.SettingsPull, Strategies.RealtimeSettingsPull },
        };

        /// <summary>
        /// Step and configuration identifiers. The values are plain strings, so editing one changes
        /// the key that any consumer compares against.
        /// </summary>
        public static class Elements
        {
            public const string ServerConfig = "usync-publish-realtime-config";

            public const string Language = "usync-publish-lang-step";
            public const string Report = "usync-publish-report-step";
            public const string Result = "usync-publish-result-step";

            public const string Config = "usync-publish-config-step";

            public const string SettingConfig = "usync-publish-settings-config-step";
            public const string ConfigConfig = "usync-publish-config-config-step";
            public const string FileConfig = "usync-publish-file-config-step";
            public const string SeedConfig = "usync-publish-seed-config-step";
        }

        public static class Pipelines
        {
            public const string Publish = "PublisherPipeline";
        }

        /// <summary>
        /// Realtime names are reached through StrategyMap, while the background names are only
        /// available as direct constants.
        /// </summary>
        public static class Strategies
        {
            public const string RealtimePush = "RealtimePushStrategy";
            public const string RealtimePull = "RealtimePullStrategy";
            public const string RealtimeSettingsPush = "RealtimeSettingsPushStrategy";
            public const string RealtimeSettingsPull = "RealtimeSettingsPullStrategy";
            public const string BackgroundPush = "BackgroundPushStrategy";
            public const string BackgroundPull = "BackgroundPullStrategy";
            public const string BackgroundSettingsPush = "BackgroundSettingsPushStrategy";
            public const string BackgroundSettingsPull = "BackgroundSettingsPullStrategy";
        }
    }
}
