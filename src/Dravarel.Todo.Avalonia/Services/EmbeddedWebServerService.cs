/*
 * Hosts an ASP.NET Core server inside the desktop app. StartAsync builds a WebApplication at
 * HostUrl with the Application assembly's controllers, the dynamic API, the cloud-sync endpoints,
 * a CORS policy for the app's own origins and, optionally, the single-page app from wwwroot. The
 * database is migrated before the pipeline is set up. Failures in database or static-file setup
 * are written to the console and do not stop startup. The running app is held in _webApp, which
 * IsRunning checks and StopAsync stops, disposes and clears, so start and stop can alternate.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dravarel.Todo.Application;
using Dravarel.Todo.Application.CloudSync;
using Dravarel.Todo.Application.Data;
using Dravarel.Todo.Application.DynamicApi;
using Dravarel.Todo.Avalonia.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace Dravarel.Todo.Avalonia.Services;

/// <summary>
/// 内嵌 Web 服务器服务实现
/// </summary>
public class EmbeddedWebServerService : IEmbeddedWebServerService
{
    private WebApplication? _webApp;
    private readonly AppSettings _appSettings;

    public bool IsRunning => _webApp != null;
    /// <summary>
    /// Reports the configured HostUrl whether or not the server is running.
    /// </summary>
    public string BaseUrl => _appSettings.WebServer.HostUrl;

    public EmbeddedWebServerService(AppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// 启动 Web 服务器
    /// </summary>
    public async Task StartAsync()
    {
        // A second call while running returns at once without building another app.
        if (_webApp != null)
            return;

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(_appSettings.WebServer.HostUrl);
        
        // 配置控制器并添加 Todo.Application 程序集
        builder.Services.AddControllers()
            .AddApplicationPart(typeof(Dravarel.Todo.Application.ServiceCollectionExtensions).Assembly)
            .AddJsonOptions(options =>
            {
                // JSON is sent and read with camelCase property names, such as "isCompleted" for
                // IsCompleted.
                options.JsonSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
            });

        // 添加 API 探索器
        builder.Services.AddEndpointsApiExplorer();

        // 添加应用服务（数据库和业务服务）
        builder.Services.AddApplicationServices(_appSettings.WebServer.ConnectionString);
        builder.Services.AddCloudSyncServer();

        // 添加 CORS 支持（仅允许应用自身的前端来源）
        builder.Services.AddCors(options =>
        {
            // This name must match the UseCors call below.
            options.AddPolicy("AllowAppOrigins", policy =>
            {
                // Evaluated when this app is built, so a change to the URLs only takes effect on
                // the next StartAsync after a stop.
                policy.WithOrigins(GetAllowedOrigins())
                    .AllowAnyMethod()
                    .AllowAnyHeader();
            });
        });

        var app = builder.Build();

        // 初始化数据库
        InitializeDatabase(app);

        // 配置静态文件服务（如果启用）
        if (_appSettings.WebServer.IsUsingStatic)
        {
            // Registered before CORS and the endpoints, so the path rewrite and file responses
            // happen first. With IsUsingStatic false, only the API is served.
            ServeStaticFiles(app);
        }

        // HTTP 请求管道
        app.UseCors("AllowAppOrigins");
        app.UseAuthorization();
        // 使用动态 API
        app.UseDynamicApi();
        // Finds the controllers made visible by AddApplicationPart above.
        app.MapControllers();
        app.MapCloudSyncEndpoints();

        // The field is assigned once Kestrel has started, so a failed start leaves IsRunning false
        // and a later StartAsync tries again.
        await app.StartAsync();
        _webApp = app;
    }

    /// <summary>
    /// 获取允许跨域访问的前端来源（服务器地址与前端地址）
    /// </summary>
    private string[] GetAllowedOrigins()
    {
        return new[] { _appSettings.WebServer.HostUrl, _appSettings.WebServer.ForEndUrl }
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .SelectMany(u => u.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(u => u.TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 初始化数据库，应用待执行的迁移
    /// </summary>
    private void InitializeDatabase(WebApplication app)
    {
        // The scope and its DbContext are disposed when this method returns.
        using var scope = app.Services.CreateScope();
        // An unparsable connection string also throws inside this try and ends up in the catch
        // below.
        try
        {
            // 获取 DbContext
            var dbContext = scope.ServiceProvider.GetRequiredService<TodoDbContext>();

            // 确保数据库目录存在 (仅针对 SQLite)
            var connectionStringBuilder = new SqliteConnectionStringBuilder(_appSettings.WebServer.ConnectionString);
            var dbPath = connectionStringBuilder.DataSource;
            if (!string.IsNullOrEmpty(dbPath))
            {
                var dbDir = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(dbDir) && !Directory.Exists(dbDir))
                {
                    Directory.CreateDirectory(dbDir);
                }
            }

            // 1. 开启 WAL 模式 (提升并发/避免文件锁死)
            dbContext.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");

            // 2. 使用 Migrate() 而不是 EnsureCreated()
            dbContext.Database.Migrate();
        }
        catch (Exception ex)
        {
            // 记录更详细的错误信息
            Console.WriteLine($"[EmbeddedWebServer] Database initialization failed: {ex.Message}");
            
            // 尝试作为最后的保底手段
            try {
                // Fallback after any failure above. EnsureCreated builds the schema from the model
                // only if the database does not exist yet. Its own failure is logged too, and
                // StartAsync carries on either way.
                var dbContext = scope.ServiceProvider.GetRequiredService<TodoDbContext>();
                dbContext.Database.EnsureCreated();
            } catch (Exception innerEx) {
                Console.WriteLine($"[EmbeddedWebServer] Database ensure-created failed: {innerEx.Message}");
            }
        }
    }

    /// <summary>
    /// 配置静态文件服务
    /// 从应用程序基础目录的 wwwroot 子目录提供静态文件
    /// 支持 HTML5 History API 路由，自动回退到 index.html
    /// 禁用缓存确保每次都从本地文件系统读取，不使用浏览器缓存
    /// </summary>
    private void ServeStaticFiles(WebApplication app)
    {
        try
        {
            // 获取应用程序基础目录
            var baseDir = AppContext.BaseDirectory;
            // Looked up next to the application's assemblies, not in the current working
            // directory.
            var wwwrootPath = Path.Combine(baseDir, "wwwroot");
            
            // 检查目录是否存在
            if (!Directory.Exists(wwwrootPath))
            {
                Console.WriteLine($"[EmbeddedWebServer] wwwroot directory not found at: {wwwrootPath}. Static file serving disabled.");
                // With no wwwroot, neither the rewrite nor any static-file middleware is added,
                // and only the API answers.
                return;
            }
            
            var fileProvider = new PhysicalFileProvider(wwwrootPath);

            // SPA 回退：对于不存在的路径（非 API、非文件），返回 index.html。
            // It runs ahead of UseDefaultFiles/UseStaticFiles so that they serve the rewritten path.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.HasValue)
                {
                    var path = context.Request.Path.Value;
                    // 排除 API 请求、静态资源和已知文件类型
                    if (path != "/" && 
                        !path.StartsWith("/assets", StringComparison.OrdinalIgnoreCase) &&
                        !path.StartsWith("/api", StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrEmpty(Path.GetExtension(path)))
                    {
                        context.Request.Path = "/index.html";
                    }
                }
                await next();
            });

            // 使用文件提供者作为默认文件系统 - 优先查找 index.html
            var defaultFilesOptions = new DefaultFilesOptions
            {
                FileProvider = fileProvider,
                RequestPath = ""
            };
            // Maps "/" to index.html when that file exists. It only rewrites the path, so it has
            // to come before UseStaticFiles.
            app.UseDefaultFiles(defaultFilesOptions);

            // 提供静态文件 - 禁用缓存确保不使用过期内容
            var staticFileOptions = new StaticFileOptions
            {
                FileProvider = fileProvider,
                RequestPath = "",
                OnPrepareResponse = ctx =>
                {
                    // 禁用缓存控制，确保每次都从磁盘读取最新文件
                    ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                    ctx.Context.Response.Headers["Pragma"] = "no-cache";
                    ctx.Context.Response.Headers["Expires"] = "0";
                }
            };
            app.UseStaticFiles(staticFileOptions);

            Console.WriteLine($"[EmbeddedWebServer] Serving static files from: {wwwrootPath}");
        }
        catch (Exception ex)
        {
            // Any middleware added before the exception stays in the pipeline, and startup
            // continues.
            Console.WriteLine($"[EmbeddedWebServer] Failed to serve static files: {ex.Message}");
        }
    }

    /// <summary>
    /// 停止 Web 服务器
    /// </summary>
    public async Task StopAsync()
    {
        // Stopping a server that is not running does nothing.
        if (_webApp == null)
            return;

        await _webApp.StopAsync();
        await _webApp.DisposeAsync();
        // Cleared last, so IsRunning stays true until disposal ends and the next StartAsync builds
        // a fresh app.
        _webApp = null;
    }
}
