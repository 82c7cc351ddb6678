/*
 * Starts the worker: a Serilog console logger, the option sections, the MySQL database context,
 * the HTTP clients, the channel senders, the dispatcher and the NSQ consumer hosted service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using VelnoFen.Worker.Attachments;
using VelnoFen.Worker.Attachments.Interfaces;
using VelnoFen.Worker.Channels;
using VelnoFen.Worker.Channels.Interfaces;
using VelnoFen.Worker.Data;
using VelnoFen.Worker.Dispatching;
using VelnoFen.Worker.Dispatching.Interfaces;
using VelnoFen.Worker.Entities.DTOs;
using VelnoFen.Worker.Entities.DTOs.Channels.Push;
using VelnoFen.Worker.Entities.DTOs.Channels.Whatsapp;
using VelnoFen.Worker.Messaging;
using VelnoFen.Worker.Publishing;
using VelnoFen.Worker.Publishing.Interfaces;
using VelnoFen.Worker.Rendering;
using VelnoFen.Worker.Rendering.Interfaces;
using VelnoFen.Worker.Repositories;
using VelnoFen.Worker.Repositories.Interfaces;
using VelnoFen.Worker.Utils;

namespace VelnoFen.Worker;

public class Program
{
    public static void Main(string[] args)
    {
        // Run blocks until the host shuts down, stopping the NSQ consumer hosted service with it.
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // The default builder reads appsettings files, environment variables and command-line
        // arguments. Rooting content at AppContext.BaseDirectory makes the appsettings files next
        // to the binaries load whatever the working directory is.
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices((context, services) =>
            {
                var configuration = context.Configuration;

                // This is Serilog's ILogger, separate from Microsoft.Extensions.Logging. No
                // minimum level is set, so Serilog's default of Information applies.
                services.AddSingleton<ILogger>(new LoggerConfiguration().WriteTo.Console().CreateLogger());

                // Each options type is bound to the section named by its SectionName when IOptions
                // is first read. A missing section gives default property values, not an error.
                services.Configure<NsqOptions>(configuration.GetSection(NsqOptions.SectionName));
                services.Configure<AlratecXOptionsDto>(configuration.GetSection(AlratecXOptionsDto.SectionName));
                services.Configure<JsReportOptionsDto>(configuration.GetSection(JsReportOptionsDto.SectionName));
                services.Configure<AttachmentOptionsDto>(configuration.GetSection(AttachmentOptionsDto.SectionName));
                services.Configure<AwsSnsOptionsDto>(configuration.GetSection(AwsSnsOptionsDto.SectionName));
                services.Configure<Dialog360OptionsDto>(configuration.GetSection(Dialog360OptionsDto.SectionName));

                // The server version comes from the design-time factory, so migrations built by
                // the tools match the runtime. Applied migrations are recorded in the named
                // history table; if that name changes, EF finds no applied migrations there.
                services.AddDbContext<DatabaseContext>(options => options.UseMySql(
                    configuration.GetConnectionString("DBConnection"),
                    DesignTimeDbContextFactory.ServerVersion,
                    mysql => mysql.MigrationsHistoryTable("__notification_dispatcher_efmigrationshistory")));

                // Each typed client gets its HttpClient from the factory and is registered as
                // transient.
                services.AddHttpClient<HttpRequestHelper>();
                services.AddHttpClient<IJsReportRenderer, JsReportRenderer>();
                services.AddHttpClient<IAttachmentDownloader, AttachmentDownloader>();

                // The four senders share one interface. Resolving IEnumerable<IChannelSender>
                // yields all four in this order, while resolving a single IChannelSender yields
                // the last one, SmsChannel.
                services.AddScoped<IChannelSender, EmailChannel>();
                services.AddScoped<IChannelSender, WhatsappChannel>();
                services.AddScoped<IChannelSender, PushChannel>();
                services.AddScoped<IChannelSender, SmsChannel>();
                // These are scoped, as is the DatabaseContext that AddDbContext registers. A
                // singleton such as the message handler cannot take them by constructor and has to
                // resolve them from a scope it creates.
                services.AddScoped<INotificationDispatcher, NotificationDispatcher>();
                services.AddScoped<INotificationTemplatesRepository, NotificationTemplatesRepository>();

                // As a singleton, the DLQ publisher and its producer live for the whole process.
                services.AddSingleton<INsqDlqPublisher, NsqDlqPublisher>();
                services.AddSingleton<NotificationMessageHandler>();
                services.AddHostedService<NsqConsumerHostedService>();
            });
    }
}
