/*
 * Lets a component add to the request pipeline collection, using configuration and host
 * environment, and return the collection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Allevik.Framework;

public interface IAllevikRequestPiplineRegister
{
    AllevikRequestPiplineCollection Configure(AllevikRequestPiplineCollection piplineActions, IConfiguration configuration,
        IHostEnvironment hostEnvironment);
}
