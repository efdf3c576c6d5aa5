/*
 * Accepts incoming TCP connections from CCV connectors, reads one CCV-framed XML DeviceRequest per
 * connection, hands its text lines or electronic journal to the matching NotificationHelper
 * delegate and answers with a DeviceResponse that echoes the request's identifiers and target. The
 * constructor opens and starts the listener, and Listen then loops, accepting one client at a time
 * and awaiting HandleListenerTcpClient before the next accept. Both methods share the cancellation
 * token: cancelling stops the listener and closes the current client through token registrations.
 * Framing and text decoding are left to the ExtensionTcp stream extensions.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Properties;
    using Helpers;
    using Xsd;
    using Resources;

    /// <summary>
    /// Канал 1 (С++/CCV -> REST)
    /// TCP-сервер, который слушает запросы от вх. подключений (от коннекторов ССV) и отсылает ответ.
    /// </summary>
    public sealed class Channel1Server: IDisposable
    {
        /// <summary>
        /// TCP-слушатель
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// Binds to every local IPv4 interface on the port from Settings.Default.ServerPort and
        /// starts listening at once; if the port is taken or invalid, the constructor throws and no
        /// instance exists.
        /// </summary>
        public Channel1Server()
        {
            Extensions.Debug(PluginContext.Log, "Channel1Server.ctor :: starting");
            tcpListener = new TcpListener(IPAddress.Parse("0.0.0.0"), Settings.Default.ServerPort);
            // These timeouts belong to the listening socket; the 50-second read and write limits
            // for each connection are set on the client stream in HandleListenerTcpClient.
            tcpListener.Server.ReceiveTimeout = 5000; //5 sec
            tcpListener.Server.SendTimeout = 5000;//5 sec
            tcpListener.Start();
            Extensions.Debug(PluginContext.Log, "Channel1Server.ctor :: started");
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Listen's finally block and the token registration also call Stop, so this may run on
            // a listener that is already stopped.
            tcpListener?.Stop();
        }

        /// <summary>
        /// Слушает
        /// </summary>
        /// <param name="token">Token</param>
        public async void Listen(CancellationToken token)
        {
            Extensions.Debug(PluginContext.Log, "Channel1Server.Listen :: Ready to accept connection");
            // Listen is async void, so the caller can neither await it nor observe its exceptions;
            // every exception is therefore caught and logged below, and the method just returns.
            try
            {
                // Cancelling the token stops the listener, which ends the 50-second wait early;
                // EndAcceptTcpClient then throws and the loop is left through the catch blocks.
                using (var tokenReg = token.Register(tcpListener.Stop))
                {
                    while (true)
                    {
                        if (token.IsCancellationRequested)
                            token.ThrowIfCancellationRequested();
                                 

                        // The accept is started asynchronously only so that it can be waited on
                        // with a timeout; no callback is used.
                        var res = tcpListener.BeginAcceptTcpClient(null, null);

                        Extensions.Debug(PluginContext.Log, "Channel1Server.Listen :: Ready to accept client.");

                        // One quiet period of 50 seconds ends listening entirely: the loop exits,
                        // the cashier is shown the unknown-result text built below, and finally
                        // stops the listener.
                        if (!res.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(50))) //Wait 50 sec and timeout.
                            break;

                        TcpClient client = tcpListener.EndAcceptTcpClient(res);

                        // Each client is handled completely before the next accept begins, so
                        // connectors are served one at a time and a silent client can hold up the
                        // next one for as long as its stream timeouts.
                        await HandleListenerTcpClient(client, token);                        
                    }

                    DeviceRequest req = new DeviceRequest
                    {
                        Output = new DeviceRequestOutput
                        {
                            OutDeviceTarget = EnumOutDeviceTargetResponse.CashierDisplay,
                            TextLine = new List<DeviceRequestOutputTextLine>
                            {
                                new DeviceRequestOutputTextLine
                                {
                                    Value = Language.HandleListenerTcpClient_TransactionResultUnknown
                                }
                            }

                        }
                    };

                    // Nothing is shown if no handler is subscribed to
                    // CashierDisplayDelegatePublish.
                    NotificationHelper.CashierDisplayDelegatePublish?.Invoke(req.Output.TextLine.ToList());

                    Extensions.Debug(PluginContext.Log, "Channel1Server.Listen throwed by timeout.");
                    // Without cancellation this does nothing and the method leaves normally
                    // through finally; with cancellation the OperationCanceledException is caught
                    // by the general catch and only logged.
                    token.ThrowIfCancellationRequested();
                }
            }
            catch (ObjectDisposedException od)
            {
                Extensions.Debug(PluginContext.Log, $"Channel1Server.Listen.Exception :: ObjectDisposedException {od.Message}");
                return;
            }
            catch(Exception ex)
            {
                Extensions.Debug(PluginContext.Log, $"Channel1Server.Listen.Exception :: Error handling client: {ex.Message}");
                return;
            }
            finally
            {
                // Listen never calls Start again, so after it returns this instance cannot accept
                // further connections.
                tcpListener.Stop();
                Extensions.Debug(PluginContext.Log, "Channel1Server.Listen :: Stop.");
            }                      
        }

        /// <summary>
        /// Обрабатывает полученное вх. подключение
        /// </summary>
        /// <param name="tcpClient">TcpClient</param>
        /// <param name="token">Token</param>
        /// <returns>Task</returns>
        private async Task HandleListenerTcpClient(TcpClient tcpClient, CancellationToken token)
        {
            // Handles one exchange per connection: read one packet, publish it, write one
            // acknowledgement, then shut down and close. Every exception is caught here, so none
            // reaches Listen and the accept loop carries on.
            try
            {
                // Cancellation closes the client, so a blocking read or write on its stream fails
                // instead of waiting out the 50-second timeouts.
                using (var tokenReg = token.Register(tcpClient.Close))
                {
                    if (tcpClient == null || !tcpClient.Connected)
                        return;

                    Extensions.Debug(PluginContext.Log, $"Channel1Server.HandleListenerTcpClient :: Pinpad {tcpClient.Client.RemoteEndPoint} connected.");
                    var resRequest = string.Empty;
                    string result = string.Empty;

                    var stream = tcpClient.GetStream();
                    stream.ReadTimeout = 50000; //50 sec
                    stream.WriteTimeout = 50000; //50 sec

                    Extensions.Debug(PluginContext.Log, "Channel1Server.HandleListenerTcpClient :: ReadingData... ");

                    //Прочитает начало дл потока со стороны Client'a
                    try
                    {
                        // Reads one CCV packet, a 4-byte header followed by the UTF-8 payload it
                        // announces.
                        resRequest = stream.RecieveMessage();
                    }
                    catch (System.IO.IOException eio)
                    {
                        // A socket failure ends the handler only when cancellation was requested;
                        // otherwise, as with any other read error, processing continues with the
                        // empty or partial text read so far.
                        if(eio.InnerException is SocketException sockEx)
                        {
                            PluginContext.Log.Error($"Channel1Server.HandleListenerTcpClient (R) {sockEx.SocketErrorCode}:: no data received for 50 seconds.", eio);
                            token.ThrowIfCancellationRequested();
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error("Channel1Server.HandleListenerTcpClient :: ReadingData", ex);
                    }

                    Extensions.Debug(PluginContext.Log, $"Channel1Server.HandleListenerTcpClient :: (RECEIVED)<<<<:\n{resRequest}");

                    var request = resRequest?.FromXml<DeviceRequest>();

                    // When parsing yields no request, a placeholder for the cashier display with
                    // the HandleListenerTcpClient_TransactionResultUnknown text is used, so the
                    // cashier is still informed and a response is still sent; the placeholder sets
                    // no RequestID or WorkstationID, so the response leaves them unset too.
                    if(request == null)
                    {
                        request = new DeviceRequest
                        {
                            Output = new DeviceRequestOutput
                            {
                                OutDeviceTarget = EnumOutDeviceTargetResponse.CashierDisplay,
                                TextLine = new List<DeviceRequestOutputTextLine>
                            {
                                new DeviceRequestOutputTextLine
                                {
                                    Value = Language.HandleListenerTcpClient_TransactionResultUnknown
                                }
                            }

                            }
                        };
                    }

                    // Any target without a case publishes nothing but is still acknowledged below;
                    // each publish is skipped when its delegate has no subscriber.
                    switch (request.Output.OutDeviceTarget)
                    {
                        case EnumOutDeviceTargetResponse.CashierDisplay:
                            NotificationHelper.CashierDisplayDelegatePublish?.Invoke(request.Output.TextLine.ToList());
                            break;
                        case EnumOutDeviceTargetResponse.Printer:
                            NotificationHelper.PrinterDelegatePublish?.Invoke(request.Output.TextLine.ToList());
                            break;
                        case EnumOutDeviceTargetResponse.JournalPrinter:
                            NotificationHelper.JournalPrinterDelegatePublish?.Invoke(request.Output.TextLine.ToList());
                            break;
                        case EnumOutDeviceTargetResponse.EJournal:
                            
                            // The electronic journal target passes the Output.EJournal element
                            // instead of the text lines.
                            NotificationHelper.EJournalDelegatePublish?.Invoke(request.Output.EJournal);
                            break;

                    }


                    Extensions.Debug(PluginContext.Log, "Channel1Server.HandleListenerTcpClient :: resultString parsed successful.");
                                    
                    // The acknowledgement carries only the request's RequestID, WorkstationID and
                    // target, which lets the connector pair it with the message it sent.
                    var response = new DeviceResponse()
                        {
                            RequestID = request.RequestID,
                            WorkstationID = request.WorkstationID,
                            Output = new DeviceResponseOutput
                            {
                                OutDeviceTarget = request.Output.OutDeviceTarget
                            }
                        };

                    result = response.ToXml();

                    Extensions.Debug(PluginContext.Log, $"Channel1Server.HandleListenerTcpClient :: DeviceResponse {response.Output.OutDeviceTarget} :\n{result}");


                    try
                    {
                      stream.SendMessage(result);
                    }
                    catch (System.IO.IOException eio)
                    {
                        if(eio.InnerException is SocketException sockEx)
                        {
                            PluginContext.Log.Error($"Channel1Server.HandleListenerTcpClient (W) {sockEx.SocketErrorCode}:: no data received for 50 seconds.", eio);
                            // As with reading, a socket failure aborts the handler only under
                            // cancellation; otherwise the client is closed and the code below
                            // still runs.
                            token.ThrowIfCancellationRequested();
                        }
                        tcpClient.Close();
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error("Channel1Server.HandleListenerTcpClient :: Writing", ex);
                        tcpClient.Close();
                    }

                    // Shutting down the send direction before Close tells the connector that the
                    // response is complete, so its read reaches the end of the stream after the
                    // reply.
                    tcpClient.Client.Shutdown(SocketShutdown.Send);
                    Extensions.Debug(PluginContext.Log, $"Channel1Server.HandleTcpClient :: TcpClient {tcpClient.Client?.RemoteEndPoint.ToString() ?? "[bad address]"} kick off.");
                    tcpClient.Close();
                }
            }
            catch (ObjectDisposedException ex)
            {
                Extensions.Debug(PluginContext.Log, "HandleListenerTcpClient.ObjectDisposedException " + ex.Message);

                // Both catch blocks close the client, so a connection that failed mid-exchange is
                // released before Listen accepts the next one.
                tcpClient.Close();
            }
            catch (Exception ex)
            {
                Extensions.Debug(PluginContext.Log, "HandleListenerTcpClient.Exception " + ex.Message);
                tcpClient.Close();
            }
        }
    }
}
