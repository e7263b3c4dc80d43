/*
 * Tests the reCAPTCHA service end to end against the siteverify stub. Each test registers the
 * service from command-line style settings with MinScore 0.5 plus one extra setting. The named
 * GoogleRecaptcha client is routed to a shared stub whose secret is "secret". Tokens come from
 * that stub just before they are validated.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace reCAPTCHA.Net
{
    public class RecaptchaServiceTests
    {
        private readonly SiteverifyStub stub = new SiteverifyStub("secret");

        /// <summary>
        /// Passing false for plugged keeps the default handler, so requests leave the process.
        /// </summary>
        private IRecaptchaService Register(string setting, bool plugged = true)
        {
            var args = new[] { "--GoogleRecaptcha:MinScore=0.5", "--GoogleRecaptcha:" + setting };
            var services = new ServiceCollection().AddGoogleRecaptcha(new ConfigurationBuilder().AddCommandLine(args).Build().GetSection("GoogleRecaptcha"));
            if (plugged)
            {
                services.AddHttpClient("GoogleRecaptcha").ConfigurePrimaryHttpMessageHandler(() => stub);
            }
            return services.BuildServiceProvider().GetRequiredService<IRecaptchaService>();
        }

        [Fact]
        public async Task IssuedTokenOverMinScoreValidates()
        {
            var response = await Register("SecretKey=secret").Validate(stub.Issue(0.9m, "login"), "127.0.0.1");

            Assert.True(response.Success);
            Assert.Equal(0.9m, response.Score);
            Assert.Equal("login", response.Action);
        }

        [Fact]
        public async Task RefusalsComeBackWithTheirReason()
        {
            var recaptcha = Register("SecretKey=secret");

            // The service rejects an empty token with its own message rather than a siteverify
            // error code.
            var empty = await recaptcha.Validate("");
            Assert.False(empty.Success);
            Assert.Equal(new[] { "Google recaptcha response is empty" }, empty.ErrorCodes);

            var low = await recaptcha.Validate(stub.Issue(0.4m, "login"));
            Assert.False(low.Success);
            // The stub reports success here, but the score 0.4 is below the MinScore of 0.5 set in
            // Register, so the service still refuses the token.
            Assert.Equal(new[] { $"Score:{0.4m} lower than MinScore:{0.5m}" }, low.ErrorCodes);

            // This second registration shares the same stub. Its secret check fails before the
            // token lookup, so the issued token stays unused in the stub.
            var wrongSecret = await Register("SecretKey=wrong").Validate(stub.Issue(0.9m, "login"));
            Assert.False(wrongSecret.Success);
            Assert.Equal(new[] { "invalid-input-secret" }, wrongSecret.ErrorCodes);

            // Domain points at localhost port 1 without the stub. The failed request comes back as
            // a single error code naming the exception rather than being thrown.
            var failed = await Register("Domain=localhost:1", plugged: false).Validate("token");
            Assert.False(failed.Success);
            Assert.Contains("HttpRequestException", Assert.Single(failed.ErrorCodes));
        }
    }
}
