// Copy of 004_MisaTro/src/TelteVan/Rpc/RpcReceiver.cs in dorvovik's namespace (the same receiver serves both processes).
using Amazon.SQS;
using Amazon.SQS.Model;
using dorvovik.TelteVan.Rpc.Commands;
using dorvovik.Util;
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace dorvovik.TelteVan.Rpc
{
    /// <summary>
    /// シングルトン
    /// SQSからのメッセージを受けつけて RpcCommandDispatcher に渡す
    /// </summary>
    public class RpcReceiver : IDisposable
    {
        private readonly RpcCommandDispatcher _dispatcher;

        private Task? _task;
        private CancellationTokenSource? _cts;

        public bool IsRunning
        {
            get
            {
                return _task != null;
            }
        }

        public RpcReceiver(RpcCommandDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task ReceiveCommand()
        {
            if (_cts == null)
            {
                return;
            }

            var credentials = EllefenSignInManager.Credentials;
            var region = EllefenSignInManager.Region;

            using var sqsClient = new AmazonSQSClient(credentials, region);
            string queue_url = EllefenSignInManager.Session?.QueueUrl ?? "";
            // Any error is logged and polling resumes with the same client and queue URL.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var receiveMssageRequest = new ReceiveMessageRequest
                    {
                        QueueUrl = queue_url,
                        MaxNumberOfMessages = 10,   // １回のポーリングで受け取る最大メッセージ数
                        VisibilityTimeout = 30,     // コマンド処理時間よりも短い場合は処理中のメッセージが再び届いてしまいダブルで処理してしまう可能性がある
                        WaitTimeSeconds = 20,       // ロングポーリング秒数
                    };
                    while (!_cts.IsCancellationRequested)
                    {
                        Log.Debug("★★★★★★★★ SQS Polling start! ★★★★★★★★");
                        ReceiveMessageResponse? receiveMessageResponse = await sqsClient.ReceiveMessageAsync(receiveMssageRequest, _cts.Token);
                        Log.Debug("★★★★★★★★ SQS Polling finished! ★★★★★★★★");

                        if (receiveMessageResponse.Messages != null)
                        {
                            var deleteMessageRequest = new DeleteMessageRequest
                            {
                                QueueUrl = queue_url
                            };

                            foreach (Amazon.SQS.Model.Message? message in receiveMessageResponse.Messages)
                            {
                                RpcCommand? command = null;
                                try
                                {
                                    command = JsonSerializer.Deserialize<RpcCommand>(
                                        Encoding.UTF8.GetBytes(message.Body!),
                                        new JsonSerializerOptions  { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = false });

                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex);
                                }

                                // The message is deleted before the age check and dispatch, so it
                                // is never redelivered, even when the body does not parse or the
                                // handler throws.
                                deleteMessageRequest.ReceiptHandle = message.ReceiptHandle;
                                await sqsClient.DeleteMessageAsync(deleteMessageRequest, _cts.Token);

                                if (command != null)
                                {

                                    var cmd_time = System.DateTime.Parse(command.request_time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal); // UTC
                                    // 300 s is 5 minutes, measured against this machine's clock,
                                    // so clock skew shifts the window. A request_time in the
                                    // future gives a negative age and passes.
                                    if ((System.DateTime.UtcNow - cmd_time).TotalSeconds >= 300)
                                    {
                                        continue; // 送信されてから時間が経っていれば受信不可とする。
                                    }
                                    await _dispatcher.DispatchAsync(command);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            _cts?.Dispose();
            _cts = null;
        }

        public void Start()
        {
            // Stopping first ensures only one polling loop runs.
            Stop();

            _cts = new CancellationTokenSource();
            _task = Task.Run(ReceiveCommand, _cts.Token);
        }

        public void Stop()
        {

            _cts?.Cancel();
            if (_task != null )
            {
                // Blocks the calling thread until the loop exits. The token also cancels a pending
                // long poll and the delete.
                _task.Wait();
                _task = null;
            }


        }
    }
}
