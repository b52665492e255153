/*
 * Builds the SDK's per-surface throttling and retry options from configuration. ApplySurfaces
 * reads the AccDocs, DataManagement and Oss subsections. Each surface starts from a fresh copy of
 * its hard-coded defaults, and a setting is overridden only when its value parses and passes a
 * range check. Missing or invalid values silently keep the default. The shared default objects are
 * never modified, because every read works on a clone.
 */
using System;
using System.Globalization;
using Autodesk.Acc.Client;
using Microsoft.Extensions.Configuration;

namespace Connectivity.Connector.DataAdapter.Acc
{
    /// <summary>
    /// Reads per-surface throttling and retry settings from the ACC settings configuration section.
    /// </summary>
    internal static class AccRateLimitConfiguration
    {
        /// <summary>
        /// ACC endpoints (Autodesk.Acc.Client tag names) where throttling/retry options apply:
        /// AccDocs, DataManagement, and Oss. Other tags use framework defaults.
        /// </summary>
        private static readonly AccClientSurfaceSettings AccDocsDefaults = new()
        {
            MaxParallelization = 3,
            MaxQueuingActions = 12000,
            Retry = new AccRetrySettings(),
        };

        /// <summary>
        /// DataManagement defaults allow one more parallel call than AccDocs with the same queue
        /// length. Retry values come from AccRetrySettings' own defaults.
        /// </summary>
        private static readonly AccClientSurfaceSettings DataManagementDefaults = new()
        {
            MaxParallelization = 4,
            MaxQueuingActions = 12000,
            Retry = new AccRetrySettings(),
        };

        /// <summary>
        /// Oss defaults allow the most parallel calls (8) but have half the queue length of the
        /// other two surfaces.
        /// </summary>
        private static readonly AccClientSurfaceSettings OssDefaults = new()
        {
            MaxParallelization = 8,
            MaxQueuingActions = 6000,
            Retry = new AccRetrySettings(),
        };

        /// <summary>
        /// Applies AccDocs / OSS / DataManagement throttling and retry settings from configuration into SDK options.
        /// Other ACC tags keep framework defaults.
        /// </summary>
        internal static void ApplySurfaces(IConfigurationSection accSettingsRoot, Options options)
        {
            ArgumentNullException.ThrowIfNull(accSettingsRoot);
            ArgumentNullException.ThrowIfNull(options);

            // Each assignment replaces the whole surface object on options, so any earlier values
            // for these three surfaces are discarded.
            options.AccDocs = ReadSurface(accSettingsRoot.GetSection("AccDocs"), AccDocsDefaults);
            options.DataManagement = ReadSurface(accSettingsRoot.GetSection("DataManagement"), DataManagementDefaults);
            options.Oss = ReadSurface(accSettingsRoot.GetSection("Oss"), OssDefaults);
        }

        private static AccClientSurfaceSettings ReadSurface(IConfigurationSection section, AccClientSurfaceSettings defaults)
        {
            // IConfiguration.GetSection returns an empty section rather than null for absent keys,
            // so Exists is the check that decides this case.
            if (section == null || !section.Exists())
            {
                return Clone(defaults);
            }

            var result = Clone(defaults);
            // Parallelization must be at least 1. For example, "6" becomes 6, while "0", "-2" or
            // "abc" keep the default.
            if (int.TryParse(section["MaxParallelization"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mp) && mp > 0)
            {
                result.MaxParallelization = mp;
            }

            // Unlike parallelization, zero is accepted here and means no queued actions.
            if (int.TryParse(section["MaxQueuingActions"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mq) && mq >= 0)
            {
                result.MaxQueuingActions = mq;
            }

            // Retry values are overridden one at a time. Without a Retry section, all cloned retry
            // defaults stay as they are.
            var retrySection = section.GetSection("Retry");
            if (retrySection.Exists())
            {
                if (int.TryParse(retrySection["MaxRetryAttempts"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ma) && ma >= 0)
                {
                    result.Retry.MaxRetryAttempts = ma;
                }

                // bool.TryParse accepts "true" or "false" in any letter case; any other text keeps
                // the default.
                if (bool.TryParse(retrySection["RespectRetryAfterHeader"], out var rar))
                {
                    result.Retry.RespectRetryAfterHeader = rar;
                }

                // NumberStyles.Any with the invariant culture accepts forms such as "1.5", "1e1"
                // and "1,000" (parsed as 1000). Negative results are rejected by the >= 0 check.
                if (double.TryParse(retrySection["InitialDelaySeconds"], NumberStyles.Any, CultureInfo.InvariantCulture, out var ids) && ids >= 0)
                {
                    result.Retry.InitialDelaySeconds = ids;
                }

                if (double.TryParse(retrySection["BackoffMultiplier"], NumberStyles.Any, CultureInfo.InvariantCulture, out var bm) && bm >= 0)
                {
                    result.Retry.BackoffMultiplier = bm;
                }

                if (double.TryParse(retrySection["MaxDelaySeconds"], NumberStyles.Any, CultureInfo.InvariantCulture, out var md) && md >= 0)
                {
                    result.Retry.MaxDelaySeconds = md;
                }

                if (double.TryParse(retrySection["JitterMaxSeconds"], NumberStyles.Any, CultureInfo.InvariantCulture, out var jm) && jm >= 0)
                {
                    result.Retry.JitterMaxSeconds = jm;
                }
            }

            return result;
        }

        /// <summary>
        /// Copies each value into a new object, including a new AccRetrySettings, so later edits to
        /// the result never reach the static defaults shared across calls.
        /// </summary>
        private static AccClientSurfaceSettings Clone(AccClientSurfaceSettings source)
        {
            return new AccClientSurfaceSettings
            {
                MaxParallelization = source.MaxParallelization,
                MaxQueuingActions = source.MaxQueuingActions,
                Retry = new AccRetrySettings
                {
                    MaxRetryAttempts = source.Retry.MaxRetryAttempts,
                    RespectRetryAfterHeader = source.Retry.RespectRetryAfterHeader,
                    InitialDelaySeconds = source.Retry.InitialDelaySeconds,
                    BackoffMultiplier = source.Retry.BackoffMultiplier,
                    MaxDelaySeconds = source.Retry.MaxDelaySeconds,
                    JitterMaxSeconds = source.Retry.JitterMaxSeconds
                }
            };
        }
    }
}
