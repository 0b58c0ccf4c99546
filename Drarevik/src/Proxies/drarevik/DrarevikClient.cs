using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Drarevik
{
    /// <summary>
    /// Sends text messages through DrarevikProxy, splitting texts longer than 192 characters into
    /// numbered parts.
    /// </summary>
    [ComVisible(true)]
    public class DrarevikClient : IDisposable
    {
        private DrarevikProxy proxy;
        private string username;
        private string password;

        public DrarevikClient(string username, string password)
        {
            this.proxy = new DrarevikProxy();
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Every exception is turned into a DrarevikStatusEnum value returned as int, so nothing
        /// escapes to the caller. Each call logs in again.
        /// </summary>
        public int SendMessage(string phoneNumber, string message)
        {
            int statusCode = -1;

            try
            {
                if (phoneNumber == null || phoneNumber.Equals(string.Empty))
                    throw new ArgumentException("Phone number missing!");
                if (message == null || message.Equals(string.Empty))
                    throw new ArgumentException("Message missing!");

                //Remove the norwegian phonenumber prefix
                phoneNumber = phoneNumber.Replace("+47", string.Empty).Trim();

                //The maximum length for the message
                int maxLength = 192;

                //Try to login to the service. This will throw an AuthenticationException if the service request failed.
                proxy.Login(username, password);

                List<string> messagesToSend = new List<string>();
                // A text of exactly 192 characters goes as a single part with no numbering suffix.
                if (message.Length <= maxLength)
                {
                    messagesToSend.Add(message);
                }
                else
                {
                    // The 8 reserved characters hold the trailing space BuildMessages leaves after
                    // each part plus "(nn/nn)". That is enough for up to 99 parts.
                    int sufixLength = " (xx/xx)".Length;
                    List<string> words = SplitMessageIntoWords(message, maxLength, sufixLength);
                    messagesToSend = this.BuildMessages(words, maxLength, sufixLength);                    
                }

                for (int i = 0; i < messagesToSend.Count; i++)
                {
                    // The suffix is added only when there are several parts. It follows the part's
                    // trailing space, as in "ord (1/3)".
                    if (messagesToSend.Count > 1)
                        messagesToSend[i] += string.Format("({0}/{1})", i + 1, messagesToSend.Count);

                    //Send the message and let exceptions be caught by the calling method
                    proxy.SendSms(phoneNumber, messagesToSend[i]);
                }

                statusCode = (int)DrarevikStatusEnum.MessageSent;                
            }
            catch (ArgumentException)
            {
                statusCode = (int)DrarevikStatusEnum.ArgumentMissing;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                statusCode = (int)DrarevikStatusEnum.InvalidUsernameOrPassword;
            }
            catch (System.Net.WebException webEx)
            {
                //Try catch the timeout exception
                if (webEx.Message.Contains("timed out"))
                {
                    statusCode = (int)DrarevikStatusEnum.TimeoutException;
                }
                else
                {
                    statusCode = (int)DrarevikStatusEnum.ConnectionException;
                }
            }
            catch (DrarevikException)
            {
                statusCode = (int)DrarevikStatusEnum.Unknown1881Exception;
            }
            catch (Exception)
            {
                statusCode = (int)DrarevikStatusEnum.UnknownException;
            }

            return statusCode;
        }

        /// <summary>
        /// This method will build one ore more messages that fit the Drarevik length criterias
        /// </summary>
        private List<string> BuildMessages(List<string> words, int maxLength, int sufixLength)
        {
            List<string> messagesToSend = new List<string>();

            string workingMessage = string.Empty;
            foreach (string word in words)
            {
                if (((workingMessage.Length + word.Length) + sufixLength) > maxLength)
                {
                    //Max length reached => go to next message
                    messagesToSend.Add(workingMessage);
                    workingMessage = word + " ";
                }
                else
                {
                    //Keep adding words
                    workingMessage += word + " ";
                }
            }
            // The last part is always added, so at least one part is returned.
            messagesToSend.Add(workingMessage);

            return messagesToSend;
        }

        /// <summary>
        /// Fix words that are longer than the maximum length allowed
        /// <para>
        /// As long as the word is longer than a message can be,
        /// these words will be split and a ".." will be added to link them together
        /// </para>
        /// </summary>
        /// <param name="message">The message to split</param>
        /// <param name="maxLength">The maximum allowed length</param>
        /// <param name="sufixLength">The length reserved for the part numbering suffix</param>
        private List<string> SplitMessageIntoWords(string message, int maxLength, int sufixLength)
        {
            List<string> words = new List<string>();
            string[] wordsInMessage = message.Split(' ');
            for (int i = 0; i < wordsInMessage.Length; i++)
            {
                string iWordInMessage = wordsInMessage[i];
                if ((iWordInMessage.Length + sufixLength) <= maxLength)
                {
                    //Word length < max length => add to message                    
                    words.Add(iWordInMessage);
                    continue;
                }
                else
                {
                    //The word is longer than 'the maximum length' => split and insert '..' in both ends
                    while ((iWordInMessage.Length + sufixLength) >= maxLength)
                    {
                        words.Add(iWordInMessage.Substring(0, (maxLength - sufixLength) - 2) + "..");
                        iWordInMessage = ".." + iWordInMessage.Remove(0, (maxLength - sufixLength) - 2);
                    }
                    if (!iWordInMessage.Equals(string.Empty))
                        words.Add(iWordInMessage);
                }
            }
            return words;
        }

        /// <summary>
        /// Only drops the proxy. A later SendMessage with valid arguments then fails inside its try
        /// and returns UnknownException.
        /// </summary>
        public void Dispose()
        {
            this.proxy = null;
        }
    }
}
