/*
 * Sets up the ASP.NET Core host: ConfigureServices registers controllers and a named CORS policy,
 * and Configure wires routing, that policy and the controller endpoints, in that order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace SerenityCompanionService
{

    public class Startup
    {
        
        public void ConfigureServices(IServiceCollection services)
        {
            // Only the brand's web origins may call cross-origin, as in Program; any method and
            // header is allowed.
            services.AddCors(o => o.AddPolicy("CorsPolicy", builder =>
            {
                builder.WithOrigins(WhiteLabel.Brand.WebOrigins)
                       .AllowAnyMethod()
                       .AllowAnyHeader();
            }));

            services.AddControllers();
        }

        public void Configure(IApplicationBuilder app)
        {
            
            app.UseRouting();
            // UseCors has to sit after UseRouting and before UseEndpoints, and its name must match
            // the policy added in ConfigureServices, or cross-origin calls get no CORS headers.
            app.UseCors("CorsPolicy");

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }

       

    }


}
