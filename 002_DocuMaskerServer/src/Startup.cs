/*
 * Sets up Razor Pages, MVC and localization limited to Swedish and English, with English as the
 * default. It also builds the HTTP pipeline: exception handling, forwarded headers, HTTPS
 * redirection, static files, localization, routing and endpoints. Every data-annotation message is
 * looked up in the SharedResources localizer rather than one per model type.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;

namespace DocuMasker.Server;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddRazorPages();

        // Add support for localization and languages
        services.AddLocalization(opt => { opt.ResourcesPath = "Resources"; });

        services.Configure<RequestLocalizationOptions>(options => {
            options.SetDefaultCulture("en");
            var supportedCultures = new[] { "sv", "en" };
            options.AddSupportedCultures(supportedCultures);    // cultures with language only
            options.AddSupportedUICultures(supportedCultures);  // cultures with language only
            // With parent fallback, a UI culture such as sv-SE resolves to the supported sv.
            options.FallBackToParentUICultures = true;
        });

        services.AddMvc().AddDataAnnotationsLocalization(options => {
            options.DataAnnotationLocalizerProvider = (type, factory) => factory.Create(typeof(SharedResources));
        });
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }
        // Forwarded headers run before HTTPS redirection so that later middleware sees the scheme
        // and client address reported by a reverse proxy. This includes the client IP that
        // Authorization reads from the connection.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        });
        app.UseHttpsRedirection();
        app.UseStaticFiles();
        // Localization must come before routing and endpoints so that page handlers see the
        // request culture.
        app.UseRequestLocalization();
        app.UseRouting();

        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapRazorPages();
            endpoints.MapControllers();
        });
    }
}
