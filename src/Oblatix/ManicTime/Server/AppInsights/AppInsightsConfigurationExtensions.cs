/*
 * Sets up Application Insights sampling from AppInsightsSamplingSettings when Percentage is
 * between 0 and 100 inclusive. If excluded categories or a minimum severity are configured,
 * ExtendedSamplingTelemetryProcessor is put in the chain before the standard sampling processor.
 * It gives matching items a sampling percentage of 100 and then always passes each item on.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
	public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
	{
		var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
		// A null Percentage or an out-of-range value such as 150 leaves the processor chain
		// untouched.
		if (settings.Percentage is >= 0 and <= 100)
		{
			var configuration = app.ApplicationServices.GetService<TelemetryConfiguration>()!;
			var builder = configuration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

			if (settings.ExcludedCategories is not null || settings.ExcludedMinSeverityLevel is not null)
			{
				// This processor is added first, so it marks items before the sampling processor
				// sees them.
				builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
			}

			// Excluded types are joined with semicolons, for example ["Request","Dependency"]
			// becomes "Request;Dependency". Null means no excluded types.
			var types = settings.ExcludedTypes is null ? null : string.Join(";", settings.ExcludedTypes);
			builder.UseSampling(settings.Percentage!.Value, types);
			// The chain must be rebuilt for the added processors to take effect.
			builder.Build();
			var logger = app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
			logger.LogInformation($"Sampling enabled: {settings.ToJson()}");
		}
		return app;
	}
}

public class AppInsightsSamplingSettings
{
	public double? Percentage { get; set; }
	public string[]? ExcludedTypes { get; set; }
	
	public string[]? ExcludedCategories { get; set; }
	public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}


public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
	private readonly ITelemetryProcessor _next;
	private readonly string[]? _excludedCategories;
	private readonly SeverityLevel? _excludedMinSeverityLevel;

	public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
	{
		this._next = next ?? throw new ArgumentNullException(nameof(next));
		this._excludedCategories = excludedCategories;
		this._excludedMinSeverityLevel = excludedMinSeverityLevel;
	}

	public void Process(ITelemetry telemetry)
	{
		// Items that do not support sampling are forwarded unchanged.
		if (telemetry is ISupportSampling supportSampling)
		{
			if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
			{
				supportSampling.SamplingPercentage = 100;
			}
		}

		_next.Process(telemetry);
	}

	private bool IsExcludedSeverityLevel(ITelemetry telemetry)
	{
		if (_excludedMinSeverityLevel is not null)
		{
			if (telemetry is TraceTelemetry traceTelemetry)
			{
				var telemetrySeverityLevel = traceTelemetry.SeverityLevel;
				var excludedMinSeverityLevel = _excludedMinSeverityLevel;
				// This is a nullable comparison: a trace with no severity is never excluded. With
				// Warning as the minimum, Error matches and Information does not.
				return telemetrySeverityLevel >= excludedMinSeverityLevel;
			}
		}

		return false;

	}

	private bool IsExcludedCategory(ITelemetry telemetry)
	{
		// A null or empty category list never matches.
		if (_excludedCategories?.Any() == true)
		{
			if (telemetry is ISupportProperties supportProperties)
			{
				if (supportProperties.Properties.TryGetValue("CategoryName", out var categoryName) &&
				    !String.IsNullOrWhiteSpace(categoryName))
				{
					// This is a case-insensitive prefix match, so "Microsoft" matches
					// "Microsoft.AspNetCore.Hosting".
					return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
				}
			}
		}

		return false;
	}
}
