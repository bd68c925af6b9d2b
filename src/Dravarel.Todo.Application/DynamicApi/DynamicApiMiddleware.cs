/*
 * Serves /api/{service}/... requests by reflection over service interfaces. A static cache, built
 * once, maps trimmed interface names to interface types. For each request the service is resolved
 * from a new DI scope, and a chain of matching rules (verb, name, route, parameter shape) picks
 * the method. Arguments are then bound from the path, query string or JSON body, the method is
 * invoked, and the outcome is written as a JSON envelope with status 200, 400 or 404. Any request
 * with no matching service, registration, enabled flag or method falls through to the next
 * middleware unchanged.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Dravarel.Todo.Application.Interfaces;

namespace Dravarel.Todo.Application.DynamicApi;

public class DynamicApiMiddleware
{
    private readonly RequestDelegate _next;
    /// <summary>
    /// This is the root provider. InvokeAsync resolves services from a scope it creates per
    /// request, not from this provider directly.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private static readonly Dictionary<string, Type> _serviceTypeCache = new(StringComparer.OrdinalIgnoreCase);

    static DynamicApiMiddleware()
    {
        InitializeServiceTypeCache();
    }

    private static void InitializeServiceTypeCache()
    {
        // Only interfaces in the assembly that declares IDynamicApiService are scanned. The
        // interface type, not a class, is what the request scope resolves later.
        var serviceInterfaces = typeof(IDynamicApiService).Assembly
            .GetTypes()
            .Where(t => t.IsInterface && typeof(IDynamicApiService).IsAssignableFrom(t))
            .ToList();

        foreach (var interfaceType in serviceInterfaces)
        {
            var name = interfaceType.Name;
            if (name.EndsWith("Service"))
            {
                name = name.Substring(0, name.Length - "Service".Length);
            }
            if (name.StartsWith("I") && name.Length > 1 && char.IsUpper(name[1]))
            {
                name = name.Substring(1);
            }
            if (name.EndsWith("App"))
            {
                name = name.Substring(0, name.Length - "App".Length);
            }
            _serviceTypeCache[name] = interfaceType;
        }
    }

    public DynamicApiMiddleware(RequestDelegate next, IServiceProvider serviceProvider)
    {
        _next = next;
        _serviceProvider = serviceProvider;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length < 2 || segments[0] != "api")
        {
            await _next(context);
            return;
        }

        var serviceName = segments[1];

        var serviceType = FindDynamicApiService(serviceName);
        if (serviceType == null)
        {
            await _next(context);
            return;
        }

        if (!IsRemoteServiceEnabled(serviceType))
        {
            await _next(context);
            return;
        }

        // The scope is disposed when InvokeAsync returns, after the response has been written, so
        // the service's scoped dependencies live for the whole call.
        using var scope = _serviceProvider.CreateScope();
        // GetService returns null for an interface that is not registered, and the request then
        // falls through instead of failing.
        var service = scope.ServiceProvider.GetService(serviceType);
        if (service == null)
        {
            await _next(context);
            return;
        }

        var method = FindMethod(serviceType, context.Request.Method, segments.Skip(2).ToArray(), context);
        if (method == null)
        {
            await _next(context);
            return;
        }

        if (!IsRemoteServiceEnabled(method))
        {
            await _next(context);
            return;
        }

        // Any exception from binding or from the invoked method becomes a JSON error body, and
        // WriteResponse picks the status from the exception type.
        try
        {
            var result = await InvokeMethod(service, method, context);
            await WriteResponse(context, result, null, method.Name);
        }
        catch (Exception ex)
        {
            await WriteResponse(context, null, ex, method.Name);
        }
    }

    private Type? FindDynamicApiService(string serviceName)
    {
        _serviceTypeCache.TryGetValue(serviceName, out var serviceType);
        return serviceType;
    }

    /// <summary>
    /// A missing attribute counts as enabled; only an explicit IsEnabled = false hides the type.
    /// </summary>
    private bool IsRemoteServiceEnabled(Type type)
    {
        var attr = type.GetCustomAttribute<RemoteServiceAttribute>();
        return attr == null || attr.IsEnabled;
    }

    private bool IsRemoteServiceEnabled(MethodInfo method)
    {
        var attr = method.GetCustomAttribute<RemoteServiceAttribute>();
        return attr == null || attr.IsEnabled;
    }

    /// <summary>
    /// Rules are tried in a fixed order and the first method that fits is returned, so earlier
    /// rules win. The order is: PATCH action by name, first segment equal to the full method name,
    /// first segment equal to the name without Get and Async, second segment as an action for
    /// one-simple-parameter methods, MatchesRoute, and finally positional binding of the segments
    /// to simple parameters. Only verb-matching methods with remote service enabled are considered.
    /// </summary>
    private MethodInfo? FindMethod(Type serviceType, string httpMethod, string[] pathSegments, HttpContext context)
    {
        var methods = serviceType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => IsRemoteServiceEnabled(m))
            .ToList();

        if (pathSegments.Length >= 2 && httpMethod == "PATCH")
        {
            var actionName = pathSegments[1];

            foreach (var method in methods)
            {
                if (MatchesHttpMethod(method, httpMethod))
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length == 1 && IsSimpleType(parameters[0].ParameterType))
                    {
                        var methodNameWithoutAsync = method.Name;

                        if (methodNameWithoutAsync.EndsWith("Async", StringComparison.OrdinalIgnoreCase))
                        {
                            methodNameWithoutAsync = methodNameWithoutAsync.Substring(0, methodNameWithoutAsync.Length - 5);
                        }

                        if (methodNameWithoutAsync.Equals(actionName, StringComparison.OrdinalIgnoreCase))
                        {
                            return method;
                        }

                        if (methodNameWithoutAsync.StartsWith("Toggle", StringComparison.OrdinalIgnoreCase) &&
                            actionName.Equals("toggle", StringComparison.OrdinalIgnoreCase))
                        {
                            return method;
                        }
                    }
                }
            }
        }

        var methodName = pathSegments.Length > 0 ? pathSegments[0] : null;

        if (!string.IsNullOrEmpty(methodName))
        {
            var exactMatch = methods.FirstOrDefault(m =>
                m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) &&
                MatchesHttpMethod(m, httpMethod));

            if (exactMatch != null)
            {
                return exactMatch;
            }

            foreach (var method in methods)
            {
                if (MatchesHttpMethod(method, httpMethod))
                {
                    var methodNameWithoutPrefix = method.Name;
                    if (methodNameWithoutPrefix.StartsWith("Get", StringComparison.OrdinalIgnoreCase))
                    {
                        methodNameWithoutPrefix = methodNameWithoutPrefix.Substring(3);
                    }
                    if (methodNameWithoutPrefix.EndsWith("Async", StringComparison.OrdinalIgnoreCase))
                    {
                        methodNameWithoutPrefix = methodNameWithoutPrefix.Substring(0, methodNameWithoutPrefix.Length - 5);
                    }

                    if (methodNameWithoutPrefix.Equals(methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        return method;
                    }

                    if (methodNameWithoutPrefix.Equals(methodName + "Tasks", StringComparison.OrdinalIgnoreCase))
                    {
                        return method;
                    }
                }
            }
        }

        if (pathSegments.Length >= 2)
        {
            var actionName = pathSegments[1];

            foreach (var method in methods)
            {
                if (MatchesHttpMethod(method, httpMethod))
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length == 1 && IsSimpleType(parameters[0].ParameterType))
                    {
                        var methodNameWithoutPrefix = method.Name;
                        
                        if (methodNameWithoutPrefix.StartsWith("Get", StringComparison.OrdinalIgnoreCase))
                        {
                            methodNameWithoutPrefix = methodNameWithoutPrefix.Substring(3);
                        }
                        if (methodNameWithoutPrefix.EndsWith("Async", StringComparison.OrdinalIgnoreCase))
                        {
                            methodNameWithoutPrefix = methodNameWithoutPrefix.Substring(0, methodNameWithoutPrefix.Length - 5);
                        }

                        if (methodNameWithoutPrefix.Equals(actionName, StringComparison.OrdinalIgnoreCase))
                        {
                            return method;
                        }
                    }
                }
            }
        }

        foreach (var method in methods)
        {
            if (MatchesHttpMethod(method, httpMethod) &&
                MatchesRoute(method, pathSegments))
            {
                return method;
            }
        }

        foreach (var method in methods)
        {
            if (MatchesHttpMethod(method, httpMethod))
            {
                var parameters = method.GetParameters();
                if (parameters.Length > 0 && pathSegments.Length > 0)
                {
                    var allParametersAreSimple = true;
                    for (var i = 0; i < pathSegments.Length; i++)
                    {
                        if (i >= parameters.Length || !IsSimpleType(parameters[i].ParameterType))
                        {
                            allParametersAreSimple = false;
                            break;
                        }
                    }

                    if (allParametersAreSimple)
                    {
                        try
                        {
                            // ConvertValue throws on failure; the empty catch turns that into "not
                            // this method" so the loop moves on to the next candidate.
                            ConvertValue(pathSegments[0], parameters[0].ParameterType);
                            return method;
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// An explicit verb attribute decides first, even over a Toggle prefix. Without one, a Toggle
    /// prefix means PATCH, and otherwise name prefixes decide. The request verb is compared
    /// exactly, case included.
    /// </summary>
    private bool MatchesHttpMethod(MethodInfo method, string httpMethod)
    {
        if (method.GetCustomAttribute<HttpGetAttribute>() != null)
        {
            return httpMethod == "GET";
        }
        if (method.GetCustomAttribute<HttpPostAttribute>() != null)
        {
            return httpMethod == "POST";
        }
        if (method.GetCustomAttribute<HttpPutAttribute>() != null)
        {
            return httpMethod == "PUT";
        }
        if (method.GetCustomAttribute<HttpDeleteAttribute>() != null)
        {
            return httpMethod == "DELETE";
        }
        if (method.GetCustomAttribute<HttpPatchAttribute>() != null)
        {
            return httpMethod == "PATCH";
        }

        if (method.Name.StartsWith("Toggle", StringComparison.OrdinalIgnoreCase))
        {
            return httpMethod == "PATCH";
        }

        var verb = GetHttpVerbByConvention(method.Name);
        return verb == httpMethod;
    }

    /// <summary>
    /// For example, UpdateTitleAsync maps to PUT and RemoveAsync to DELETE. A name with no listed
    /// prefix, such as CompleteAsync, defaults to POST.
    /// </summary>
    private string GetHttpVerbByConvention(string methodName)
    {
        if (methodName.StartsWith("Get", StringComparison.OrdinalIgnoreCase)) return "GET";
        if (methodName.StartsWith("Put", StringComparison.OrdinalIgnoreCase) ||
            methodName.StartsWith("Update", StringComparison.OrdinalIgnoreCase)) return "PUT";
        if (methodName.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) ||
            methodName.StartsWith("Remove", StringComparison.OrdinalIgnoreCase)) return "DELETE";
        if (methodName.StartsWith("Post", StringComparison.OrdinalIgnoreCase) ||
            methodName.StartsWith("Create", StringComparison.OrdinalIgnoreCase) ||
            methodName.StartsWith("Insert", StringComparison.OrdinalIgnoreCase)) return "POST";
        if (methodName.StartsWith("Patch", StringComparison.OrdinalIgnoreCase)) return "PATCH";
        return "POST";
    }

    private bool MatchesRoute(MethodInfo method, string[] pathSegments)
    {
        var getAttr = method.GetCustomAttribute<HttpGetAttribute>();
        var postAttr = method.GetCustomAttribute<HttpPostAttribute>();
        var putAttr = method.GetCustomAttribute<HttpPutAttribute>();
        var deleteAttr = method.GetCustomAttribute<HttpDeleteAttribute>();
        var patchAttr = method.GetCustomAttribute<HttpPatchAttribute>();

        var route = getAttr?.Route ?? postAttr?.Route ?? putAttr?.Route ?? deleteAttr?.Route ?? patchAttr?.Route;

        if (!string.IsNullOrEmpty(route))
        {
            var routeSegments = route.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (routeSegments.Length > 0 && pathSegments.Length > 0)
            {
                return routeSegments[0].Equals(pathSegments[0], StringComparison.OrdinalIgnoreCase);
            }
            return routeSegments.Length == 0 && pathSegments.Length == 0;
        }

        // When nothing follows the service name, every method without a route passes this check.
        if (pathSegments.Length == 0) return true;

        if (method.Name.Equals(pathSegments[0], StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var methodNameWithoutPrefix = method.Name;
        if (methodNameWithoutPrefix.StartsWith("Get", StringComparison.OrdinalIgnoreCase))
        {
            methodNameWithoutPrefix = methodNameWithoutPrefix.Substring(3);
        }
        if (methodNameWithoutPrefix.EndsWith("Async", StringComparison.OrdinalIgnoreCase))
        {
            methodNameWithoutPrefix = methodNameWithoutPrefix.Substring(0, methodNameWithoutPrefix.Length - 5);
        }

        return methodNameWithoutPrefix.Equals(pathSegments[0], StringComparison.OrdinalIgnoreCase);
    }

    private async Task<object?> InvokeMethod(object service, MethodInfo method, HttpContext context)
    {
        // Arguments are built in parameter order. FromBody reads JSON from the body, FromQuery or
        // any simple type binds from the path or query string, and any other type is also
        // deserialized from the body.
        var parameters = method.GetParameters();
        var args = new List<object?>();

        foreach (var param in parameters)
        {
            var fromBodyAttr = param.GetCustomAttribute<FromBodyAttribute>();
            var fromQueryAttr = param.GetCustomAttribute<FromQueryAttribute>();

            if (fromBodyAttr != null)
            {
                var value = await ReadDtoFromBody(context, param.ParameterType);
                args.Add(value);
            }
            else if (fromQueryAttr != null || IsSimpleType(param.ParameterType))
            {
                var value = BindParameterFromQueryOrPath(param, context);
                args.Add(value);
            }
            else
            {
                var value = await ReadDtoFromBody(context, param.ParameterType);
                args.Add(value);
            }
        }

        // Exceptions thrown before the Task is returned are not wrapped, and awaiting the Task
        // rethrows its own exception, so KeyNotFoundException and ArgumentException reach the
        // status mapping unwrapped. Result is read by reflection because the Task's type argument
        // is only known at run time; a plain Task has no result.
        var result = method.Invoke(service, BindingFlags.DoNotWrapExceptions, null, args.ToArray(), null);
        if (result is Task task)
        {
            await task;
            var taskType = task.GetType();
            var resultProperty = taskType.GetProperty("Result");
            // The declared return type decides whether a value is returned, so a method declared
            // as plain Task always yields null, whatever its runtime Task object exposes.
            return method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
        }

        // A synchronous method's value is returned as is; a void method gives null.
        return result;
    }

    /// <summary>
    /// Any Nullable&lt;T&gt; counts as simple, whatever T is. Enums that ConvertValue does not name
    /// go through Enum.Parse, other types through Convert.ChangeType to T.
    /// </summary>
    private bool IsSimpleType(Type type)
    {
        return type.IsPrimitive ||
               type == typeof(string) ||
               type == typeof(decimal) ||
               type == typeof(DateTime) ||
               type == typeof(Guid) ||
               Nullable.GetUnderlyingType(type) != null;
    }

    /// <summary>
    /// Sources are tried in this order: a positional id or parentTaskId, then the query string by
    /// parameter name, then segment 2 of the full path (0 is "api", 1 is the service) unless it names
    /// the method. Empty values count as absent. A missing non-nullable value type throws and gives
    /// 400, while reference and nullable types bind null.
    /// </summary>
    private object? BindParameterFromQueryOrPath(ParameterInfo param, HttpContext context)
    {
        var paramName = param.Name ?? string.Empty;

        var pathValue = GetPathValue(context, paramName);
        if (!string.IsNullOrEmpty(pathValue))
        {
            return ConvertValue(pathValue, param.ParameterType);
        }

        // Only the first value of a repeated key is used, e.g. ?page=2&page=3 binds 2.
        var queryValue = context.Request.Query[paramName].FirstOrDefault();
        if (!string.IsNullOrEmpty(queryValue))
        {
            return ConvertValue(queryValue, param.ParameterType);
        }

        var pathSegments = context.Request.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (pathSegments != null && pathSegments.Length >= 3)
        {
            var actionName = pathSegments.Length > 3 ? pathSegments[3] : null;
            var idValue = pathSegments[2];
            var currentMethod = param.Member as MethodInfo;
            if (currentMethod != null && currentMethod.GetParameters().Length == 1 &&
                !MatchesRoute(currentMethod, [idValue]) && !MatchesRoute(currentMethod, [idValue + "Tasks"]))
            {
                return ConvertValue(idValue, param.ParameterType);
            }
            if (actionName?.Equals("subtasks", StringComparison.OrdinalIgnoreCase) == true &&
                paramName.Equals("parentTaskId", StringComparison.OrdinalIgnoreCase))
            {
                return ConvertValue(idValue, param.ParameterType);
            }
        }

        if (param.ParameterType.IsValueType && Nullable.GetUnderlyingType(param.ParameterType) == null)
        {
            throw new ArgumentException($"Parameter '{paramName}' is required");
        }

        return null;
    }

    /// <summary>
    /// Numbers and dates are parsed with the current culture. Enum parsing ignores case and also
    /// accepts numeric text. Every failure is rethrown as ArgumentException, so the client gets
    /// 400.
    /// </summary>
    private object? ConvertValue(string value, Type targetType)
    {
        try
        {
            if (targetType == typeof(string))
                return value;
            if (targetType == typeof(int) || targetType == typeof(int?))
                return int.Parse(value);
            if (targetType == typeof(long) || targetType == typeof(long?))
                return long.Parse(value);
            if (targetType == typeof(bool) || targetType == typeof(bool?))
                return bool.Parse(value);
            if (targetType == typeof(decimal) || targetType == typeof(decimal?))
                return decimal.Parse(value);
            if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
                return DateTime.Parse(value);
            if (targetType == typeof(Guid) || targetType == typeof(Guid?))
                return Guid.Parse(value);

            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (underlyingType.IsEnum)
                return Enum.Parse(underlyingType, value, true);

            // Covers the remaining IConvertible primitives such as short, double or char. A type
            // that cannot be built from a string fails and is reported as ArgumentException.
            return Convert.ChangeType(value, underlyingType);
        }
        catch
        {
            throw new ArgumentException($"Cannot convert '{value}' to {targetType.Name}");
        }
    }

    private string? GetPathValue(HttpContext context, string paramName)
    {
        var pathSegments = context.Request.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (pathSegments == null || pathSegments.Length < 3)
            return null;

        if (pathSegments.Length >= 3)
        {
            if (paramName?.Equals("id", StringComparison.OrdinalIgnoreCase) == true)
            {
                return pathSegments[2];
            }
            if (paramName?.Equals("parentTaskId", StringComparison.OrdinalIgnoreCase) == true && pathSegments.Length >= 3)
            {
                return pathSegments[2];
            }
        }

        return null;
    }

    private async Task<object?> ReadDtoFromBody(HttpContext context, Type dtoType)
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();

        // An empty or whitespace-only body binds null rather than throwing.
        if (string.IsNullOrWhiteSpace(body))
            return null;

        // Property names match regardless of case, and an enum can be sent as its member name
        // instead of its number.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // Malformed JSON throws JsonException, which is neither KeyNotFoundException nor
        // ArgumentException, so the envelope reports failure with status 200.
        return JsonSerializer.Deserialize(body, dtoType, options);
    }

    private async Task WriteResponse(HttpContext context, object? result, Exception? exception, string methodName)
    {
        context.Response.ContentType = "application/json";

        // The message text is chosen by method-name prefix, and names without a listed prefix
        // share the default text.
        var successMessage = methodName switch
        {
            _ when methodName.StartsWith("Get", StringComparison.OrdinalIgnoreCase) => "获取成功",
            _ when methodName.StartsWith("Create", StringComparison.OrdinalIgnoreCase) => "创建成功",
            _ when methodName.StartsWith("Update", StringComparison.OrdinalIgnoreCase) => "更新成功",
            _ when methodName.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) => "删除成功",
            _ when methodName.StartsWith("Toggle", StringComparison.OrdinalIgnoreCase) => "操作成功",
            _ => "操作成功"
        };

        var errorMessage = methodName switch
        {
            _ when methodName.StartsWith("Get", StringComparison.OrdinalIgnoreCase) => "获取失败",
            _ when methodName.StartsWith("Create", StringComparison.OrdinalIgnoreCase) => "创建失败",
            _ when methodName.StartsWith("Update", StringComparison.OrdinalIgnoreCase) => "更新失败",
            _ when methodName.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) => "删除失败",
            _ when methodName.StartsWith("Toggle", StringComparison.OrdinalIgnoreCase) => "操作失败",
            _ => "操作失败"
        };

        var errors = new List<string>();
        if (exception != null)
        {
            // For DbUpdateException, the inner message is checked for a missing table or a unique
            // constraint failure and replaced with fixed text; any other database error is shown
            // with a prefix. Other exceptions report their own message.
            if (exception is Microsoft.EntityFrameworkCore.DbUpdateException dbUpdateEx)
            {
                var innerMessage = dbUpdateEx.InnerException?.Message ?? dbUpdateEx.Message;
                if (innerMessage.Contains("no such table", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add("数据库表不存在，请尝试重启应用或重新初始化数据库。");
                }
                else if (innerMessage.Contains("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add("该项已存在，请检查是否重复。");
                }
                else
                {
                    errors.Add($"数据库操作失败: {innerMessage}");
                }
            }
            else
            {
                errors.Add(exception.Message);
            }
        }

        // The envelope has success, result, message and errors. Errors is null rather than an
        // empty list when the call succeeded.
        var response = new
        {
            success = exception == null,
            result = result,
            message = exception == null ? successMessage : errorMessage,
            errors = errors.Count > 0 ? errors : null
        };

        var json = JsonSerializer.Serialize(response, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        // The ArgumentException case also catches its subclasses, such as ArgumentNullException.
        // Every other exception is sent as 200 with success false.
        context.Response.StatusCode = exception switch
        {
            KeyNotFoundException => 404,
            ArgumentException => 400,
            _ => 200
        };

        // Content type and status are both set before this first write, because response headers
        // cannot change once the body has started.
        await context.Response.WriteAsync(json);
    }
}
