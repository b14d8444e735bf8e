namespace Seagull.Integrations.Actions
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Xml.Serialization;
    using Seagull.BtSystem.Library;
    using Seagull.BtSystem.Support;
    using Seagull.Framework.Collections;
    using Seagull.Framework.Common;
    using Seagull.Framework.Extensions;
    using Seagull.Framework.Threading;
    using Seagull.Framework.Utility;
    using Seagull.Integrations.Properties;

    /// <summary>
    /// SocketAction의 기반 클래스.
    /// </summary>
    [Serializable]
    public abstract class SocketAction : IntegrationAction
    {
        #region Fields

        /// <summary>
        /// 최대 전송 단위값.
        /// </summary>
        internal int _maxTransmissionUnit = int.MaxValue;

        #endregion

        #region Constructors

        /// <summary>
        /// SocketAction 개체를 생성합니다.
        /// </summary>
        public SocketAction()
        {
            InitializeProperties_SocketAction();
            Name = "Socket Action";
        }

        #endregion

        #region Properties

        /// <summary>
        /// 텍스트 인코딩.
        /// </summary>
        [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        [XmlAttribute]
        public ActionTextEncoding Encoding { get; set; }

        /// <summary>
        /// 호스트 이름.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public string HostName { get; set; }

        /// <summary>
        /// 포트 번호.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int Port { get; set; }

        /// <summary>
        /// 연결 유지 여부.
        /// </summary>
        [DefaultValue(true)]
        [XmlAttribute]
        public bool KeepAlive { get; set; }

        /// <summary>
        /// 전송 제한 시간.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int SendTimeout { get; set; }

        /// <summary>
        /// 소켓 프로토콜.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(SocketProtocol.Tcp)]
        public SocketProtocol Protocol { get; set; }

        /// <summary>
        /// 클라이언트 IP 주소.
        /// </summary>
        [DefaultValue("")]
        [XmlAttribute]
        public string ClientIPAddress { get; set; }

        /// <summary>
        /// 클라이언트 포트 번호.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int ClientPort { get; set; }

        /// <summary>
        /// 필요한 최소 에디션.
        /// </summary>
        [XmlIgnore]
        public override BtEdition MinimumRequiredEdition
        {
            get { return BtEdition.Automation; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// 속성을 기본값으로 초기화합니다.
        /// </summary>
        public void InitializeProperties_SocketAction()
        {
            // These values mirror the DefaultValue attributes, so XML serialization omits
            // properties left at their defaults.
            Encoding = ActionTextEncoding.UnicodeUTF8;
            HostName = string.Empty;
            Port = 0;
            KeepAlive = true;
            SendTimeout = 0;
            Protocol = SocketProtocol.Tcp;
            ClientIPAddress = string.Empty;
            ClientPort = 0;
            TypeName = MakeActionTypeName(Name);
        }

        #endregion

        #region Protected Methods
        /// <summary>
        /// OnRunSocketOperation을 실행할 때 socketConnection을 열어서 할지, 현재 열린 inbound connection을 사용할지 지정합니다.
        /// </summary>
        protected abstract bool UseInboundConnection();

        /// <summary>
        /// 소켓 통신 작업을 수행합니다.
        /// </summary>
        protected abstract void OnRunSocketOperations(Socket socket, string remoteEndPointString, ActionContext actionContext, SocketAction socketAction);
        #endregion
        #region Protected or Private/Internal Methods

        /// <summary>
        /// HostName 옵션의 연결에 대한 소켓통신을 수행한다.
        /// </summary>
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // Cancellation is checked before any DNS lookup or connect.
            ThrowIfCanceled();

            // actionProperties must be a SocketAction. Otherwise the cast yields null and the next
            // line throws.
            var suppliedActionProperties = actionProperties as SocketAction;
            // This substituted host name is also the pool key in the finally block, so lookup and
            // return use the same key.
            string hostName = actionContext.Variables.SubstituteTwice(suppliedActionProperties.HostName);
            VariableDictionary variables;

            // 다음을 검사한다.
            // (Receive를 하는 경우) 사용자로부터 HostName 값을 받지 않도록 하고 대신에 최초 수신할 때 수행된 받은 endpoint 정보를 HostName으로 활용하도록 한다.
            // (Send를 하는 경우) 유효한 HostName 값인지 검사한다.
            if (suppliedActionProperties.UseInboundConnection())
            {
                // 소켓통신 기능 중 Inbound 방식을 수행할 때, 클라이언트의 IP 주소 정보가 없으면 에러를 발생시킨다.
                variables = actionContext.Variables as VariableDictionary;
                // Inbound runs need this variable. It also supplies the endpoint text used in
                // error messages.
                if (!variables.Contains("SocketClientIPAddress"))
                    throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidUseInboundConnection);
            }
            else
                ValidateHostName(hostName, suppliedActionProperties.DisplayName);


            // ClientIPAddress가 지정된 경우
            IPAddress clientIPAddr = null;
            // The emptiness check uses the raw value before substitution. When it is empty,
            // clientIPAddr stays null and no local address is bound.
            if (!string.IsNullOrEmpty(suppliedActionProperties.ClientIPAddress))
            {
                string supplied = actionContext.Variables.SubstituteTwice(suppliedActionProperties.ClientIPAddress);
                clientIPAddr = ValidateClientIPAddress(supplied, suppliedActionProperties.DisplayName);
            }

            // 최대 전송 단위값을 설정한다.
            if (suppliedActionProperties.Protocol == SocketProtocol.Udp)
                _maxTransmissionUnit = Math.Min(_maxTransmissionUnit, 65507);

            // 출력용 엔드포인트 정보 문자열을 생성해 둔다.
            var outputEndPointString = GetFormattedOutputEndPoint(actionContext, suppliedActionProperties, hostName);

            // 실행한다.
            Socket socket = null;
            var succeeded = false;
            try
            {
                // 실행 전
                // (*1) 커넥션 소켓을 가져온다.
                socket = GetConnectionSocket(actionContext, suppliedActionProperties, hostName, clientIPAddr, suppliedActionProperties.ClientPort);
                // null means the inbound socket is missing or invalid, or the outbound connect
                // failed. The message is chosen by mode.
                if (socket == null)
                {
                    if (suppliedActionProperties.UseInboundConnection())
                        throw new ActionException(string.Format(Resources.Msg_SocketAction_InvalidInboundSocket, outputEndPointString));
                    else
                        throw new ActionException(string.Format(Resources.Msg_SocketAction_CannotConnectToEndPoint, outputEndPointString));
                }
                // The socket is already acquired here, so even on cancellation the finally block
                // still pools or closes it.
                ThrowIfCanceled();

                // 실행
                OnRunSocketOperations(socket, outputEndPointString, actionContext, suppliedActionProperties);
                succeeded = true;
            }
            catch (Exception ex)
            {
                // Cancellation and errors that already carry an action message pass through
                // unchanged. Everything else is wrapped once into the general failure message.
                if (ex is OperationCanceledException)
                    throw;
                if (ex is ActionException)
                    throw;

                throw new ActionException(Resources.Msg_Action_GeneralFailure, DisplayName, ex.FlattenMessage());
            }
            finally
            {
                // 실행 후
                var useKeepAlive = suppliedActionProperties.KeepAlive || suppliedActionProperties.UseInboundConnection();
                // UDP sockets and keep-alive sockets stay open after a successful run, and inbound
                // sockets always do. Only outbound ones go back to the pool, because the inbound
                // socket is owned by the "Integration Connection" entry.
                if (((suppliedActionProperties.Protocol == SocketProtocol.Udp) || useKeepAlive)
                    && (succeeded || suppliedActionProperties.UseInboundConnection()))
                {
                    // An outbound socket that reaches here was acquired and used without error.
                    if (!suppliedActionProperties.UseInboundConnection())
                    // (*1) 가져온 커넥션 소켓을 풀(Pool)에 돌려놓는다.
                        actionContext.Connections.SetSocketConnection(hostName, suppliedActionProperties.Port, suppliedActionProperties.Protocol, socket);
                }
                else
                {
                    // (*1) 만약 가져온 커넥션 소켓이 재사용하는 대상이 아니라면 닫는다!
                    SocketUtility.CloseConnectionSocket(ref socket);
                    // The entry under the same host, port and protocol key is set to null, so the
                    // socket just closed is not handed out to a later run.
                    actionContext.Connections.SetSocketConnection(hostName, suppliedActionProperties.Port, suppliedActionProperties.Protocol, null);
                }
            }

            // This is reached only when no exception was thrown above.
            return base.OnRun(actionContext, actionProperties);
        }

        /// <summary>
        /// 속성을 검증합니다.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();

            // 유효성 검사
            try
            {
                // The conversion only tests that the code page is usable; its result is discarded.
                Encoding.ToSystemTextEncoding();
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_Action_InvalidCodePage, DisplayName, Encoding, ex.Message);
            }

            // HostName, Port는 InboundConnection의 경우 스킵한다.
            if (!UseInboundConnection())
            {
                // HostName 값이 있으면서, 치환된 변수값이 아닌 경우 -> Host 연결 가능여부 검사
                // 값이 치환된 변수인 경우라면 해당 변수가 없는 관계로 DNS 정보 조회에서 에러를 발생시키도록 한다. (즉, 검사가 의미가 없다!)
                if (!DynamicConcurrentDictionary.HasUnresolvedVariables(HostName))
                    ValidateHostName(HostName, DisplayName);

                // PortNumber 값이 적절치 않은 경우 에러를 발생시킨다.
                if ((Port < IPEndPoint.MinPort) || (Port > IPEndPoint.MaxPort))
                    throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidPortNumber, DisplayName, Port, IPEndPoint.MinPort, IPEndPoint.MaxPort);
            }

            // TCP 소켓 통신(SendTimeout 값이 유효한지 검증한다.
            if ((Protocol == SocketProtocol.Tcp) && (SendTimeout < 0))
                throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidSendTimeout, DisplayName, SendTimeout);

            // Values with unresolved variables can only be checked at run time. OnRun validates
            // them after substitution.
            if (!string.IsNullOrEmpty(ClientIPAddress) && !DynamicConcurrentDictionary.HasUnresolvedVariables(ClientIPAddress))
                ValidateClientIPAddress(ClientIPAddress, DisplayName);

            // Unlike Port, ClientPort is checked in inbound mode too. 0 is accepted, so the range
            // is 0 to 65535 inclusive.
            if ((ClientPort < IPEndPoint.MinPort) || (ClientPort > IPEndPoint.MaxPort))
                throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidClientPortNumber, DisplayName, ClientPort, IPEndPoint.MinPort, IPEndPoint.MaxPort);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// 커넥션 소켓을 가져온다.
        /// </summary>
        private Socket GetConnectionSocket(ActionContext actionContext, SocketAction socketAction, string hostName, IPAddress clientIPAddr, int clientPort)
        {
            if (socketAction.UseInboundConnection())
            {
                object actualValue = null;
                // The lookup result is ignored. On a miss actualValue stays null, and IsValid then
                // rejects it.
                actionContext.Connections.TryGetValue("Integration Connection", out actualValue);

                var socket = actualValue as Socket;
                if (!SocketUtility.IsValid(socket))
                    return null;
                return socket; // 명시적 종료는 수행하지 않고, 커넥션 소켓 풀(Connection Pool)의 흐름에 따라 처리하도록 한다.
            }

            // The pool is keyed by host name, port and protocol, and a pooled socket is returned
            // as is. A new socket is created only when the pool has none.
            var socketConnection = actionContext.Connections.GetSocketConnection(hostName, socketAction.Port, socketAction.Protocol);
            if (socketConnection != null)
                return socketConnection;

            // The cast requires each SocketProtocol value to equal its matching ProtocolType
            // value.
            return SocketUtility.CreateConnectionSocket(hostName, socketAction.Port, (ProtocolType)socketAction.Protocol, clientIPAddr, clientPort, CancelToken);
        }

        /// <summary>
        /// EndPoint 표시 문자열(IP, Port)을 반환한다.
        /// </summary>
        private string GetFormattedOutputEndPoint(ActionContext actionContext, SocketAction socketAction, string hostName)
        {
            var outputEndPointString = string.Empty;
            // The string is only for display. On any error, such as a missing variable, it stays
            // empty.
            try
            {
                if (socketAction.UseInboundConnection())
                    outputEndPointString = actionContext.Variables["SocketClientIPAddress"];
                else
                    outputEndPointString = string.Format("{0}:{1}", hostName, socketAction.Port);
            }
            catch
            {
                // 표시용이기 때문에 에러 발생시 무시하고 넘어가 준다.
            }
            return outputEndPointString;
        }

        /// <summary>
        /// 호스트 이름 유효성 검사: 실패하면 에러를 발생시킨다.
        /// </summary>
        private void ValidateHostName(string hostName, string actionName)
        {
            // null and empty are rejected before any DNS lookup.
            if (string.IsNullOrEmpty(hostName))
                throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidHostName, actionName, hostName);

            try
            {
                // Any failure of the lookup, whatever its cause, is reported as an invalid host
                // name.
                SocketUtility.GetDnsHostEntry(hostName, CancelToken);
            }
            catch
            {
                // 호스트 이름이 유효하지 않은 경우
                throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidHostName, actionName, hostName);
            }
        }

        /// <summary>
        /// 클라이언트 IP 주소 유효성 검사: 실패하면 에러를 발생시킨다.
        /// </summary>
        private IPAddress ValidateClientIPAddress(string clientIPAddress, string actionName)
        {
            IPAddress clientIPAddr;
            IPHostEntry hostEntry;
            try
            {
                // The address must parse and also be one of this machine's own addresses. A parse
                // failure, a lookup failure and a non-local address all end in the same exception.
                clientIPAddr = IPAddress.Parse(clientIPAddress);
                hostEntry = SocketUtility.GetDnsHostEntry(Dns.GetHostName(), CancelToken);
                // The parsed address is returned, not the list item.
                foreach (var item in hostEntry.AddressList)
                if (item.Equals(clientIPAddr))
                    return clientIPAddr;
            }
            catch
            {
                // 무시: 이어서 에러 처리
            }

            throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidClientIPAddress, actionName, clientIPAddress);
        }
        #endregion
    }
}
