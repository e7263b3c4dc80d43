/*
 * Validates reCAPTCHA tokens from the console against an in-process siteverify stub that holds the
 * configured secret key. Each stdin line names a score and an action. The stub issues a token for
 * them, the service validates that token, and the result is printed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace reCAPTCHA.Net
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var section = new ConfigurationBuilder().AddCommandLine(args).Build().GetSection("GoogleRecaptcha");
            var stub = new SiteverifyStub(section["SecretKey"]);
            var services = new ServiceCollection().AddGoogleRecaptcha(section);
            // Only the client named GoogleRecaptcha is rerouted to the stub; without this line the
            // service's requests would go out over the network.
            services.AddHttpClient("GoogleRecaptcha").ConfigurePrimaryHttpMessageHandler(() => stub);
            var recaptcha = services.BuildServiceProvider().GetRequiredService<IRecaptchaService>();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(' ', 2);
                // A line such as "0.9 login" issues a token for score 0.9 and action login, parsed
                // with the invariant culture so the decimal point is a dot. An empty line sends an
                // empty token instead.
                var token = line == "" ? "" : stub.Issue(decimal.Parse(parts[0], CultureInfo.InvariantCulture), parts[1]);
                var response = await recaptcha.Validate(token);
                Console.WriteLine($"Success: {response.Success}, Score: {response.Score}, Action: {response.Action}, ErrorCodes: [{string.Join(", ", response.ErrorCodes)}]");
            }
        }
    }
}
