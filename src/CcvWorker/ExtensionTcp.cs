/*
 * Frames and unframes CCV messages on a NetworkStream: SendMessage writes a string as one packet
 * built by CcvPacketExtension, and RecieveMessage reads one packet back as UTF-8 text. Both log
 * failures and rethrow IOExceptions, which lets callers react to socket timeouts.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;

    /// <summary>
    /// Расширения для TCP
    /// </summary>
    public static class ExtensionTcp
    {
        /// <summary>
        /// Отправляет сообщение в виде CCV-пакета.
        /// </summary>
        /// <param name="stream">Stream from NewtorkStream.</param>
        /// <param name="message">Сообщение</param>
        public static void SendMessage(this NetworkStream stream, string message)
        {
            try
            {
                // A stream that cannot be written is skipped silently, so the caller cannot tell
                // that nothing was sent.
                if (!stream.CanWrite)
                    return;

                var bytes = CcvPacketExtension.ToCcvPacket(message);

                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch (System.IO.IOException ioex)
            {
                PluginContext.Log.Error("ExtensionTcp.RecieveMessage.IOException", ioex);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("ExtensionTcp.SendMessage", ex);
                throw;
            }
        }

        /// <summary>
        /// Принимает сообщение
        /// </summary>
        /// <param name="stream">Stream from NetworkStream.</param>
        /// <returns>String message.</returns>
        public static string RecieveMessage(this NetworkStream stream)
        {
            var byteList = new List<byte>();

            // 64000 only caps the read until the 4-byte header is complete; after that the length
            // comes from the header.
            var packetSize = 64000;
            var sizeCount = 0;

            string messageString = string.Empty;
            var decoder = System.Text.Encoding.UTF8.GetDecoder();
            // Two chars hold the most the decoder can emit for one byte, a surrogate pair; the
            // decoder keeps partial multi-byte sequences between calls, so a character spread over
            // several bytes still decodes correctly.
            var chars = new char[2];

            while (true)
            {
                if (!stream.CanRead)
                    break;

                try
                {
                    var value = new byte[1];

                    // A read of 0 bytes means the peer closed the stream, and the text decoded so
                    // far is returned.
                    if (stream.Read(value, 0, 1) == 0)
                        break;

                    byteList.Add(value[0]);

                    // Example: if GetPacketSize returns 10, packetSize becomes 13 and sizeCount
                    // passes 13 after the 14th byte, so 4 header bytes and 10 payload bytes are
                    // read.
                    if (byteList.Count == 4)
                        packetSize = CcvPacketExtension.GetPacketSize(byteList) + 3;

                    // Header bytes, where sizeCount is 0 to 3, are left out of the text.
                    if (sizeCount > 3)
                        messageString += new string(chars, 0, decoder.GetChars(value, 0, 1, chars, 0));

                    sizeCount++;

                    if (sizeCount > packetSize)
                        break;


                }
                catch (System.IO.IOException ioex)
                {
                    PluginContext.Log.Error("ExtensionTcp.RecieveMessage.IOException", ioex);
                    throw;
                }
                catch (Exception ex)
                {
                    // Errors other than IOException end the read and return the partial text
                    // instead of throwing.
                    PluginContext.Log.Error("ExtensionTcp.RecieveMessage", ex);
                    break;                  
                }
            }
            return messageString;
        }
    }
}
