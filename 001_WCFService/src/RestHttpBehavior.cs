using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Xml;

namespace WCF.Service
{
    /// <summary>
    /// webHttp for the REST endpoints (Web.config: &lt;restHttp /&gt;), mended for Mono's web host.
    /// When a request's verb has no template that matches, Mono's selector tries the other verbs'
    /// templates in contract order, so a GET or POST to a Method = "*" route lands on
    /// HANDLE_OPTIONS_REQUEST (OPTIONS, UriTemplate "*"); here it goes to the "*" routes instead, as
    /// on .NET. Mono's formatter fails on a request without a body (a GET to such a route): its
    /// parameters stay null but for its URI template's values, as on .NET. And Mono's host fails
    /// on a reply with no body (a void operation): such a reply is sent with its body suppressed;
    /// nor can it write a fault, so an error is answered in JSON. Mono's formatter reads no more than one part of a wrapped JSON
    /// body: a request of several parts is read here, each part by its name. An operation gets
    /// the request's HttpContext.Current.
    /// </summary>
    public class RestHttpBehavior : WebHttpBehavior
    {
        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint)
        {
            return new Selector(endpoint);
        }

        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new ErrorReply());
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.CallContextInitializers.Add(new AspNetContext());
            }
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            Formatter formatter = new Formatter(base.GetRequestDispatchFormatter(operationDescription, endpoint), false);
            WebInvokeAttribute invoke = operationDescription.Behaviors.Find<WebInvokeAttribute>();
            MessagePartDescriptionCollection parts = operationDescription.Messages[0].Body.Parts;
            if (invoke != null && invoke.BodyStyle != WebMessageBodyStyle.Bare && parts.Count > 1 && (invoke.UriTemplate ?? "").IndexOf('{') < 0)
            {
                formatter.wrappedParts = parts;
            }
            if (invoke != null && (invoke.UriTemplate ?? "").IndexOf('{') >= 0)
            {
                formatter.template = new UriTemplate(invoke.UriTemplate);
                formatter.baseAddress = endpoint.Address.Uri;
                formatter.parts = parts;
                formatter.converter = GetQueryStringConverter(operationDescription);
            }
            return formatter;
        }

        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            bool noReply = operationDescription.SyncMethod != null && operationDescription.SyncMethod.ReturnType == typeof(void);
            return new Formatter(base.GetReplyDispatchFormatter(operationDescription, endpoint), noReply);
        }

        class Selector : WebHttpDispatchOperationSelector
        {
            private readonly Dictionary<string, string> methods = new Dictionary<string, string>();
            private readonly UriTemplateTable anyMethod;

            public Selector(ServiceEndpoint endpoint) : base(endpoint)
            {
                anyMethod = new UriTemplateTable(endpoint.Address.Uri);
                foreach (OperationDescription od in endpoint.Contract.Operations)
                {
                    WebInvokeAttribute invoke = od.Behaviors.Find<WebInvokeAttribute>();
                    methods[od.Name] = invoke == null ? "GET" : invoke.Method ?? "POST";
                    if (methods[od.Name] == "*")
                    {
                        anyMethod.KeyValuePairs.Add(new KeyValuePair<UriTemplate, object>(new UriTemplate(invoke.UriTemplate ?? od.Name), od.Name));
                    }
                }
            }

            protected override string SelectOperation(ref Message message, out bool uriMatched)
            {
                string name = base.SelectOperation(ref message, out uriMatched);
                HttpRequestMessageProperty request = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                string method;
                if (request == null || !methods.TryGetValue(name, out method) || method == "*" || method == request.Method)
                {
                    return name;
                }
                UriTemplateMatch match = message.Headers.To == null ? null : anyMethod.MatchSingle(message.Headers.To);
                foreach (KeyValuePair<UriTemplate, object> pair in anyMethod.KeyValuePairs)
                {
                    if (match != null && pair.Key == match.Template)
                    {
                        return (string)pair.Value;
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// A request without a body (a GET) binds only its URI template's values, as on .NET; the
        /// reply of a void operation goes without a body.
        /// </summary>
        class Formatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter inner;
            private readonly bool noReply;
            internal MessagePartDescriptionCollection wrappedParts, parts;
            internal UriTemplate template;
            internal Uri baseAddress;
            internal QueryStringConverter converter;

            public Formatter(IDispatchMessageFormatter inner, bool noReply)
            {
                this.inner = inner;
                this.noReply = noReply;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                if (!message.IsEmpty && wrappedParts != null)
                {
                    using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
                    {
                        reader.ReadStartElement();
                        while (reader.IsStartElement())
                        {
                            MessagePartDescription part = wrappedParts.FirstOrDefault(p => p.Name == reader.LocalName);
                            if (part == null)
                            {
                                reader.Skip();
                                continue;
                            }
                            parameters[part.Index] = new DataContractJsonSerializer(part.Type, part.Name).ReadObject(reader);
                        }
                    }
                }
                else if (!message.IsEmpty)
                {
                    inner.DeserializeRequest(message, parameters);
                }
                else if (template != null && message.Headers.To != null)
                {
                    UriTemplateMatch match = template.Match(baseAddress, message.Headers.To);
                    foreach (MessagePartDescription part in parts)
                    {
                        string value = match == null ? null : match.BoundVariables[part.Name];
                        if (value != null)
                        {
                            parameters[part.Index] = converter.ConvertStringToValue(value, part.Type);
                        }
                    }
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                Message reply = inner.SerializeReply(messageVersion, parameters, result);
                if (noReply)
                {
                    object property;
                    if (!reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property))
                    {
                        property = new HttpResponseMessageProperty();
                        reply.Properties.Add(HttpResponseMessageProperty.Name, property);
                    }
                    ((HttpResponseMessageProperty)property).SuppressEntityBody = true;
                }
                return reply;
            }
        }

        /// <summary>
        /// HttpContext.Current inside an operation, as with ASP.NET compatibility on IIS (Mono runs
        /// the operation on another thread than its request): the request's own HttpRequest, with a
        /// response of its own, since Mono's host writes the reply itself and fails on a response
        /// that the operation flushed. The headers that the operation adds go out with the reply.
        /// </summary>
        class AspNetContext : ICallContextInitializer
        {
            public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
            {
                HttpContext source = Property(Property(OperationContext.Current.RequestContext, "Context"), "Source") as HttpContext;
                if (source == null)
                {
                    return null;
                }
                HttpContext previous = HttpContext.Current;
                HttpContext.Current = new HttpContext(source.Request, new HttpResponse(TextWriter.Null));
                return Tuple.Create(previous, HttpContext.Current);
            }

            public void AfterInvoke(object correlationState)
            {
                Tuple<HttpContext, HttpContext> state = correlationState as Tuple<HttpContext, HttpContext>;
                if (state == null)
                {
                    return;
                }
                NameValueCollection headers = state.Item2.Response.Headers;
                if (headers.Count > 0)
                {
                    // The headers that a response writes of its own on a flush are the reply's already.
                    HttpResponse blank = new HttpResponse(TextWriter.Null);
                    blank.Flush();
                    HashSet<string> own = new HashSet<string>(blank.Headers.AllKeys.SelectMany(name => blank.Headers.GetValues(name).Select(v => name + ": " + v)));
                    foreach (string name in headers)
                    {
                        foreach (string value in headers.GetValues(name).Where(v => !own.Contains(name + ": " + v)))
                        {
                            WebOperationContext.Current.OutgoingResponse.Headers.Add(name, value);
                        }
                    }
                }
                HttpContext.Current = state.Item1;
            }

            static object Property(object target, string name)
            {
                PropertyInfo property = target == null ? null : target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return property == null ? null : property.GetValue(target, null);
            }
        }

        /// <summary>
        /// An exception that leaves an operation (or a body that can't be read) is answered with its
        /// message in JSON as a 500, where the answer would be a SOAP fault, which Mono can't write
        /// here (and which ends the host); an answer that is no fault (.NET's webHttp) stays.
        /// </summary>
        class ErrorReply : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                if (fault != null && !fault.IsFault)
                {
                    return;
                }
                fault = Message.CreateMessage(version, null, error.Message, new DataContractJsonSerializer(typeof(string)));
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                HttpResponseMessageProperty response = new HttpResponseMessageProperty();
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                fault.Properties.Add(HttpResponseMessageProperty.Name, response);
            }
        }
    }

    /// <summary>The &lt;restHttp /&gt; endpoint behavior of Web.config.</summary>
    public class RestHttpElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(RestHttpBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new RestHttpBehavior();
        }
    }
}
