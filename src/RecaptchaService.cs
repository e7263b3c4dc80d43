/*
 * Checks a reCAPTCHA token by sending it with the secret key to the siteverify endpoint on the
 * configured domain, then reads the JSON reply into a RecaptchaResponse. AddGoogleRecaptcha binds
 * the settings from a configuration section, registers a named HttpClient whose base address comes
 * from Domain, and registers the service per scope. Validate rejects empty tokens and passes
 * failed replies through unchanged. It also marks a successful reply as failed when its score is
 * below MinScore.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace reCAPTCHA.Net
{
    public class RecaptchaResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("error-codes")]
        public List<string> ErrorCodes { get; set; } = new List<string>();

        [JsonPropertyName("score")]
        public decimal Score { get; set; }

        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("challenge_ts")]
        public DateTime Challenge_ts { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }

        public RecaptchaResponse() { }

        /// <summary>
        /// Builds a local failure whose only error code is the given message.
        /// </summary>
        public RecaptchaResponse(bool success, string errorCodes)
        {
            Success = success;
            ErrorCodes = new List<string> { errorCodes };
        }
    }

    public class RecaptchaSettings
    {
        public string SiteKey { get; set; }
        public string SecretKey { get; set; }
        public string Domain { get; set; } = "www.recaptcha.net";

        /// <summary>
        /// The check uses &lt;, so a score equal to MinScore passes: 0.3 passes with the default.
        /// </summary>
        public decimal MinScore { get; set; } = 0.3m;
    }

    public class RecaptchaService : IRecaptchaService
    {
        private readonly HttpClient _client;
        private readonly RecaptchaSettings recaptchaSettings;
        /// <summary>
        /// This path is relative and only resolves against the BaseAddress set on the
        /// "GoogleRecaptcha" client.
        /// </summary>
        private const string RecaptchaValidateUrl = "/recaptcha/api/siteverify?secret={0}&response={1}&remoteip={2}";

        public RecaptchaService(IOptions<RecaptchaSettings> options, IHttpClientFactory factory)
        {
            recaptchaSettings = options.Value;
            _client = factory.CreateClient("GoogleRecaptcha");
        }

        public async Task<RecaptchaResponse> Validate(string responseCode, string remoteIp = "")
        {
            try
            {
                if (string.IsNullOrEmpty(responseCode)) return new RecaptchaResponse(false, "Google recaptcha response is empty");

                // A null remoteIp becomes an empty string, which sends an empty remoteip
                // parameter.
                var url = string.Format(RecaptchaValidateUrl, recaptchaSettings.SecretKey, Uri.EscapeDataString(responseCode), Uri.EscapeDataString(remoteIp ?? ""));
                var result = await _client.GetStringAsync(url);
                var captchaResponse = JsonSerializer.Deserialize<RecaptchaResponse>(result);

                if (!captchaResponse.Success)
                {
                    return captchaResponse;
                }

                // A reply with no score field deserializes Score as 0, so it fails here unless
                // MinScore is 0 or less.
                if (captchaResponse.Score < recaptchaSettings.MinScore)
                {
                    // Success is set to false so callers need only check Success. The reason is
                    // added after any error codes from the reply.
                    captchaResponse.Success = false; 
                    captchaResponse.ErrorCodes.Add(
                        $"Score:{captchaResponse.Score} lower than MinScore:{recaptchaSettings.MinScore}");
                    return captchaResponse;
                }

                return captchaResponse;
            }
            catch (Exception ex)
            {
                // Exceptions are returned, not thrown, and the full exception text with its stack
                // trace becomes the error code.
                return new RecaptchaResponse(false, ex.ToString());
            }
        }
    }

    public static class RecaptchaServiceExtensions
    {
        public static IServiceCollection AddGoogleRecaptcha(this IServiceCollection services,
            IConfigurationSection configuration)
        {
            // The settings are read each time the client is created, not at registration, so
            // calling Configure afterwards still takes effect.
            services.AddHttpClient("GoogleRecaptcha", (provider, c) => c.BaseAddress = new Uri("https://" + provider.GetRequiredService<IOptions<RecaptchaSettings>>().Value.Domain));
            services.Configure<RecaptchaSettings>(configuration);
            services.AddScoped<IRecaptchaService, RecaptchaService>();
            return services;
        }
    }

    public interface IRecaptchaService
    {
        Task<RecaptchaResponse> Validate(string responseCode, string clientIp = "");
    }
}
