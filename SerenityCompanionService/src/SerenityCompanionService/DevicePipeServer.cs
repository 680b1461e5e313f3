/*
 * Hosted service that serves the local device pipe: the byte-mode pipe DevicePipeProtocol.PipeName,
 * a new server instance for each connection so several clients are served at once. Each frame holds
 * a DevicePipeRequest whose action is one of DevicePipeProtocol's action constants and whose body is
 * the JSON of the matching request type; the answer is a DevicePipeReply holding the JSON of the
 * reply type. An action runs through the SerenityController action of the same name with the
 * connection as its owner, so its scans and claims are the connection's, and they end when it
 * closes. The caller is identified on its first request; one the pipe cannot name is refused
 * every request.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;

using SerenityCompanion.Models.Pipe;

using ILogger = DorlaDex.Common.Utilities.ILogger;

namespace SerenityCompanionService;

public class DevicePipeServer(ILogger logger, ISerenityCompanionService service) : BackgroundService
{
    /// <summary>
    /// The controller action of each of DevicePipeProtocol's action constants.
    /// </summary>
    private static readonly Dictionary<string, MethodInfo> Actions = typeof(DevicePipeProtocol).GetFields()
        .Where(f => f.Name.StartsWith("Action"))
        .Select(f => (string)f.GetValue(null))
        .ToDictionary(a => a, a => typeof(SerenityController).GetMethod(a, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly));

    /// <summary>
    /// Numbers the connections, so two connections of one user are two owners.
    /// </summary>
    private int connections;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(DevicePipeProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stoppingToken);
                _ = Serve(pipe, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                logger.Error($"DevicePipeServer: {ex.Message}");
                await Task.Delay(1000, stoppingToken);
            }
        }
    }

    private async Task Serve(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        string owner = null;
        bool identified = false;
        try
        {
            using (pipe)
            {
                byte[] frame;
                while ((frame = await DevicePipeProtocol.ReadFrameAsync(pipe, stoppingToken)) != null)
                {
                    // Identified once data has arrived, which is when the pipe can tell the
                    // caller's user.
                    if (!identified)
                    {
                        identified = true;
                        owner = Identify(pipe);
                    }

                    var reply = owner == null
                        ? new DevicePipeReply { error = DevicePipeProtocol.ErrorRefused }
                        : await Answer(new SerenityController(service) { Owner = owner }, frame);
                    await DevicePipeProtocol.WriteFrameAsync(pipe, DevicePipeProtocol.ToBytes(JsonSerializer.Serialize(reply, JsonSerializerOptions.Web)), stoppingToken);
                }
            }
        }
        catch (Exception ex)
        {
            // A frame past MaxFrameBytes, a close mid-frame or the host stopping ends the connection.
            logger.Info($"DevicePipeServer: connection {owner} ended: {ex.Message}");
        }
        finally
        {
            if (owner != null)
            {
                service.UnregisterDeviceClient(owner);
            }
        }
    }

    /// <summary>
    /// The caller's owner name, registered as a device client, or null when the pipe cannot name
    /// the caller's user.
    /// </summary>
    private string Identify(NamedPipeServerStream pipe)
    {
        try
        {
            string user = pipe.GetImpersonationUserName();
            if (!string.IsNullOrEmpty(user))
            {
                string owner = $"pipe:{user}:{Interlocked.Increment(ref connections)}";
                service.RegisterDeviceClient(owner);
                return owner;
            }
        }
        catch (Exception ex)
        {
            logger.Info($"DevicePipeServer: caller not identified: {ex.Message}");
        }
        return null;
    }

    private static async Task<DevicePipeReply> Answer(SerenityController controller, byte[] frame)
    {
        try
        {
            var request = JsonSerializer.Deserialize<DevicePipeRequest>(DevicePipeProtocol.FromBytes(frame), JsonSerializerOptions.Web);
            if (request?.action == null || !Actions.TryGetValue(request.action, out var action) || action == null)
            {
                return new DevicePipeReply { error = $"unknown action: {request?.action}" };
            }

            object[] args = [.. action.GetParameters().Select(p => JsonSerializer.Deserialize(string.IsNullOrEmpty(request.body) ? "{}" : request.body, p.ParameterType, JsonSerializerOptions.Web))];
            object result = action.Invoke(controller, BindingFlags.DoNotWrapExceptions, null, args, null);
            if (result is Task task)
            {
                await task;
                result = task.GetType().GetProperty("Result").GetValue(task);
            }
            return new DevicePipeReply { ok = true, body = JsonSerializer.Serialize(result, result.GetType(), JsonSerializerOptions.Web) };
        }
        catch (Exception ex)
        {
            return new DevicePipeReply { error = ex.Message };
        }
    }
}
