using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Calbedex.Shared.Xml;

namespace CalbedexShared.RPC
{
    /// <summary>
    /// Base of every service client. A command is posted as
    /// &lt;Command Name="..." Version="..."&gt; with one child element per argument to the service URL.
    /// The reply is &lt;Response&gt; with Result ("Success" or an error code), Message and the reply
    /// members (Value, or the members of the reply class).
    /// </summary>
    public class BaseClient
    {
        public const string SuccessResult = "Success";

        protected readonly string serviceurl;
        protected Serializer serializer = new Serializer();

        public BaseClient(string serviceurl)
        {
            this.serviceurl = serviceurl;
        }

        /// <summary>
        /// A named, versioned command and its arguments, added in call order.
        /// </summary>
        public class CommandBuilder
        {
            private static readonly Serializer argumentSerializer = new Serializer();
            private readonly XElement command;

            public CommandBuilder(string name, int version)
            {
                command = new XElement("Command", new XAttribute("Name", name), new XAttribute("Version", version));
            }

            public string Name
            {
                get { return (string)command.Attribute("Name"); }
            }

            public CommandBuilder AddArgumentSimple(string name, string value)
            {
                return AddArgument(name, value);
            }

            public CommandBuilder AddArgumentSimple<T>(string name, T value) where T : struct
            {
                return AddArgument(name, value);
            }

            /// <summary>
            /// Adds any value the serializer writes: enums, nullables, byte arrays, lists and
            /// data-contract classes.
            /// </summary>
            public CommandBuilder AddArgument<T>(string name, T value)
            {
                command.Add(argumentSerializer.Write(name, value));
                return this;
            }

            public XElement ToXml()
            {
                return new XElement(command);
            }
        }

        /// <summary>
        /// The server answered with a result code other than Success.
        /// </summary>
        public class ServerException : Exception
        {
            public string ResultCode { get; private set; }

            public ServerException(string resultCode, string message, Exception inner)
                : base(message, inner)
            {
                ResultCode = resultCode;
            }
        }

        /// <summary>
        /// The service could not be reached.
        /// </summary>
        public class NetworkException : Exception
        {
            public NetworkException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// The service answered, but not with a readable reply.
        /// </summary>
        public class ProtocolException : Exception
        {
            public ProtocolException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Called with the result code and message of a failed command. Subclasses throw their own
        /// exceptions for codes they know; returning true accepts the reply as it is, returning
        /// false makes the call throw a ServerException.
        /// </summary>
        public virtual bool HandleServerError(string result, string message)
        {
            return false;
        }

        /// <summary>
        /// Sends the command and returns the Response element of the reply.
        /// </summary>
        protected XElement SendCommandXml(CommandBuilder command)
        {
            XElement response = Post(command);
            string result = (string)response.Element("Result") ?? SuccessResult;
            if (result != SuccessResult)
            {
                string message = (string)response.Element("Message");
                if (!HandleServerError(result, message))
                    throw new ServerException(result, message, null);
            }
            return response;
        }

        /// <summary>
        /// Sends the command and reads the whole Response element as a T.
        /// </summary>
        protected T SendCommand<T>(CommandBuilder command)
        {
            return (T)serializer.Read(typeof(T), SendCommandXml(command));
        }

        private XElement Post(CommandBuilder command)
        {
            byte[] body = Encoding.UTF8.GetBytes(command.ToXml().ToString(SaveOptions.DisableFormatting));
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(serviceurl);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var reply = (HttpWebResponse)request.GetResponse())
                using (Stream stream = reply.GetResponseStream())
                {
                    XElement response = XElement.Load(stream);
                    if (response.Name.LocalName != "Response")
                        throw new ProtocolException("Unexpected reply to " + command.Name + ": " + response.Name, null);
                    return response;
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                throw new ProtocolException("The server answered " + command.Name + " with " + ((HttpWebResponse)e.Response).StatusCode, e);
            }
            catch (WebException e)
            {
                throw new NetworkException(e.Message, e);
            }
            catch (XmlException e)
            {
                throw new ProtocolException("Unreadable reply to " + command.Name, e);
            }
        }
    }
}
