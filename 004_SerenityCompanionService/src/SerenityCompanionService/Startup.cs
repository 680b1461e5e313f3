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
            // Any origin, method and header is allowed. AllowAnyOrigin cannot be combined with
            // AllowCredentials; ASP.NET Core rejects that pairing.
            services.AddCors(o => o.AddPolicy("CorsPolicy", builder =>
            {
                builder.AllowAnyOrigin()
                       .AllowAnyMethod()
                       .AllowAnyHeader();
            }));

            services.AddControllers();
        }

        public void Configure(IApplicationBuilder app)
        {
            
            app.UseRouting();
            // UseCors must sit after UseRouting and before UseEndpoints so the policy applies to
            // the routed controller endpoints.
            app.UseCors("CorsPolicy");

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }

       

    }


}
