/*
 * Runs the provider's RPC endpoint. Start opens the RPC server on a fixed queue and launches a
 * background loop that polls for messages once a second. Stop cancels that loop, waits for it to
 * finish and closes the server. The loop answers action messages for status, policy reload and
 * uninstall with a status reply to the sender. _startGate lets Start and Stop each take effect
 * once per cycle, and IsRunning is shared between the worker loop and the calling threads.
 */
using Ixbeza.Common;
using Autofac;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace pluggableshared
{
    public class ProviderService : IProviderService
    {
        private readonly ILogService _logger;
        private readonly IRpcServer _rpcServer;
        private readonly IPolicyConfig _policyConfig;
        private readonly ISchedulerManager _schedulerFactory;
        private readonly IEnvironment _environment;
        /// <summary>
        /// Linked to the token passed to Start, so either that token or Stop ends the worker loop.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task? _workerTask;
        /// <summary>
        /// 0 when idle and 1 after Start has claimed it; it is flipped with Interlocked so that
        /// concurrent Start or Stop calls see one winner.
        /// </summary>
        private int _startGate;
        public bool IsRunning { get; private set; }

        public ProviderService(ILogService logger, IRpcServer rpcServer, IPolicyConfig policyConfig, ISchedulerManager schedulerFactory, IEnvironment environment)
        {
            _logger = logger;
            _rpcServer = rpcServer;
            _policyConfig = policyConfig;
            _schedulerFactory = schedulerFactory;
            _environment = environment;

            IsRunning = false;
        }



        //Start RpcServer and poll for requests
        public bool Start(CancellationToken token)
        {
            // Only allow one caller to enter
            if (Interlocked.CompareExchange(ref _startGate, 1, 0) != 0)
                return true;

            // A call that finds the gate already taken returns true without touching the server,
            // even while the first call is still starting or about to fail.
            bool started = false;
            MessageBrokerReturnValue result = MessageBrokerReturnValue.Error;
            try
            {
                string dataQueue = "CDC_PRV";
                result = _rpcServer.StartRpcServer(dataQueue, 250, AccessLevel.User, true);

                if (result == MessageBrokerReturnValue.Success)
                {
                    _logger.Log(LogLevel.Debug, "ProviderService::Start - RpcServer started");
                    _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Set before the worker starts because the loop condition reads it; otherwise
                    // the loop would exit on its first check.
                    IsRunning = true;
                    // The task gets the linked token, so a cancellation before it starts leaves it
                    // canceled without running.
                    _workerTask = Task.Run(() => ProcessMessages(_cts.Token), _cts.Token);
                    started = true;
                }
                else
                {
                    IsRunning = false;
                    // Releasing the gate lets a later Start try again, and an exception below does
                    // the same.
                    _startGate = 0;
                    _logger.Log(LogLevel.Error, $"ProviderService::Start - RpcServer failed to start. error: {result}");
                }
            }
            catch (Exception exc)
            {
                _startGate = 0;
                _logger.Log(LogLevel.Error, "ProviderService::Start - Failed to start. error: " + exc.Message);
            }

            // False both when the server reports an error and when an exception was caught.
            return started;
        }

        public void Stop()
        {
            _logger.Log(LogLevel.Debug, "ProviderService::Stop - RpcServer stopping");

            // Moves the gate from 1 back to 0; if Start never succeeded, or another Stop got there
            // first, this returns without touching the server.
            if (Interlocked.CompareExchange(ref _startGate, 0, 1) != 1)
                return; // nothing to stop

            if (_workerTask != null)
            {
                try
                {
                    _cts.Cancel();
                    // The loop sleeps with Thread.Sleep, which ignores the token, so this wait can
                    // last about a second plus the time to handle the current message.
                    _workerTask.Wait();
                }
                catch (AggregateException aggregateException)
                {
                    // A task canceled before it started surfaces as TaskCanceledException and
                    // returns here before StopRpcServer, while the finally block still clears
                    // IsRunning; other AggregateExceptions are swallowed and the server is still
                    // stopped.
                    if (aggregateException.InnerException is TaskCanceledException)
                    { return; }
                }
                finally
                {
                    IsRunning = false;
                }
            }
            _rpcServer.StopRpcServer();
        }

        /// <summary>
        /// Drains and logs up to 20 pending messages, but only while the RPC server runs and this
        /// service's loop does not; the first empty receive or exception ends the drain.
        /// </summary>
        private void CleanupMessageQueue()
        {
            int maxTries = 20;
            int i = 0;
            // Clean up any previous messages
            if (_rpcServer.IsRunning() && (!IsRunning))
            {
                for (; i < maxTries; i++)
                {
                    try
                    {
                        Int32 receivedMsgId = 0;
                        String _, __, ___;
                        UInt32 ____;
                        if (_rpcServer.ReceiveMessage(out receivedMsgId, out _, out __, out ___, out ____) == true)
                        {
                            _logger.Log(LogLevel.Debug, $"CleanupMessageQueue - Discarding old message ({receivedMsgId})");
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }
            _logger.Log(LogLevel.Debug, "CleanupMessageQueue - Finished cleaning up old messages");
        }

        private void ProcessMessages(CancellationToken token)
        {
            _logger.Log(LogLevel.Debug, "ProviderService::ProcessMessages - Started");

            // Ends on cancellation, or when the uninstall action clears IsRunning; the check comes
            // once per pass, after the sleep.
            while (IsRunning && !token.IsCancellationRequested)
            {
                if (_rpcServer.IsRunning())
                {
                    try
                    {
                        Int32 receivedMsgId;
                        String senderName;
                        String senderQueue;
                        String data;
                        UInt32 size;

                        if (_rpcServer.ReceiveMessage(out receivedMsgId, out senderName, out senderQueue, out data, out size) == true)
                        {
                            //process message
                            if (receivedMsgId == Constants.ActionMessageID)
                            {
                                string actionType;
                                string actionPayload;
                                if (_rpcServer.UnpackActionMessage(data, size, out actionType, out actionPayload))
                                {
                                    _logger.Log(LogLevel.Debug, $"ProcessMessages: Received ActionMessage - action:{actionType}, payload:{actionPayload}");
                                    // Action names compare case-insensitively, so GetStatus and
                                    // getstatus are the same.
                                    if (String.Compare(actionType, "getstatus", true) == 0)
                                    {
                                        _rpcServer.SendStatusMessage(senderName, StatusCode.Success, 0, "");
                                    }
                                    else if (String.Compare(actionType, "config", true) == 0)
                                    {
                                        //Check for update to policy config and return status
                                        string errText = String.Empty;
                                        // Schedulers restart only when the policy set changed and
                                        // still holds a policy; a change that leaves none replies
                                        // Failure, and no change replies Success without
                                        // restarting anything.
                                        if (_policyConfig.CheckForUpdatedPolicy())
                                        {
                                            if (_policyConfig.Policies.Count() > 0)
                                            {
                                                _logger.Log(LogLevel.Debug, "ProcessMessages: starting schedulers due to policy change");
                                                _schedulerFactory.StartSchedulers();
                                            }
                                            else
                                            {
                                                errText = "Check for updated policy failed.";
                                                _logger.Log(LogLevel.Warn, errText);
                                            }
                                        }

                                        var status = String.IsNullOrEmpty(errText) ? StatusCode.Success : StatusCode.Failure;

                                        _rpcServer.SendStatusMessage(senderName, status, 0, errText);
                                    }
                                    else if (String.Compare(actionType, "uninstall", true) == 0)
                                    {
                                        // The reply goes out before shutdown is issued, and
                                        // clearing IsRunning then ends the loop after the current
                                        // sleep.
                                        _rpcServer.SendStatusMessage(senderName, StatusCode.Success, 0, "");
                                        _environment.IssueShutdown();
                                        IsRunning = false;
                                    }
                                    else
                                    {
                                        _logger.Log(LogLevel.Warn, $"ProviderService::ProcessMessages: Unsupported action type received ({actionType}) from {senderName} - {senderQueue}");
                                        _rpcServer.SendStatusMessage(senderName, StatusCode.InvalidRequest, 0, "Supported actionType received");
                                    }
                                }
                                else
                                {
                                    _logger.Log(LogLevel.Warn, $"ProviderService::ProcessMessages: Failed to unpack action message ({receivedMsgId}) from {senderName} - {senderQueue}");
                                    _rpcServer.SendStatusMessage(senderName, StatusCode.InvalidRequest, 0, "Failed to unpack action message");
                                }
                            }
                            else
                            {
                                _logger.Log(LogLevel.Debug, $"ProviderService::ProcessMessages: Unsupported Message received ({receivedMsgId}) from {senderName} - {senderQueue}");
                                _rpcServer.SendStatusMessage(senderName, StatusCode.InvalidRequest, 0, $"Unsupported message Id ({receivedMsgId})");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failing message is logged and the loop keeps polling.
                        _logger.Log(LogLevel.Warn, "ProviderService::ProcessMessages: Failed to process message. error: " + exc.Message);
                    }
                }

                // Polls once a second, after each receive whether or not a message arrived, and
                // also while the RPC server is not running.
                Thread.Sleep(1000);
            }

            _logger.Log(LogLevel.Debug, "ProviderService::ProcessMessages - Stopped");
        }
    }
}
