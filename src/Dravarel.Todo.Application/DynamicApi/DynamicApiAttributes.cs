/*
 * Marker attributes read by reflection in the dynamic API middleware. The verb attributes tie a
 * method to one HTTP method and can give a route, and only the first segment of that route is
 * compared with the request path. FromQuery and FromBody choose where a parameter is bound from.
 * RemoteService can switch a service interface or a method off.
 */
namespace Dravarel.Todo.Application.DynamicApi;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class HttpGetAttribute : System.Attribute
{
    /// <summary>
    /// A null or empty route means no route is used, so the middleware matches by method-name
    /// conventions instead.
    /// </summary>
    public string? Route { get; set; }

    public HttpGetAttribute()
    {
    }

    public HttpGetAttribute(string route)
    {
        Route = route;
    }
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class HttpPostAttribute : System.Attribute
{
    public string? Route { get; set; }

    public HttpPostAttribute()
    {
    }

    public HttpPostAttribute(string route)
    {
        Route = route;
    }
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class HttpPutAttribute : System.Attribute
{
    public string? Route { get; set; }

    public HttpPutAttribute()
    {
    }

    public HttpPutAttribute(string route)
    {
        Route = route;
    }
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class HttpDeleteAttribute : System.Attribute
{
    public string? Route { get; set; }

    public HttpDeleteAttribute()
    {
    }

    public HttpDeleteAttribute(string route)
    {
        Route = route;
    }
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class HttpPatchAttribute : System.Attribute
{
    public string? Route { get; set; }

    public HttpPatchAttribute()
    {
    }

    public HttpPatchAttribute(string route)
    {
        Route = route;
    }
}

[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
public class FromQueryAttribute : System.Attribute
{
    public FromQueryAttribute()
    {
    }
}

[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
public class FromBodyAttribute : System.Attribute
{
    public FromBodyAttribute()
    {
    }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = false)]
public class RemoteServiceAttribute : System.Attribute
{
    /// <summary>
    /// When false, the middleware ignores the interface or method and passes the request on to the
    /// next middleware.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool IsMetadataEnabled { get; set; } = true;

    public RemoteServiceAttribute()
    {
    }
}
