/*
 * Opens the serial port that a read or write serial-port action uses, taking it from the trigger's
 * inbound connection, from the action context's connection cache, or by opening a new port. The
 * constructor fixes the action kind and the trigger event, Open finds or opens the port and traces
 * any cache message, and Close stops listening and hands a newly opened port to the context's
 * cache. The _isConnectionFromStreamCache flag links the two: it is cleared only when the port was
 * opened here, and only then does Close cache the port.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

using Seagull.BarTender.Print;
using Seagull.BarTender.Print.Database;
using Seagull.BarTender.Print.IO;

namespace Seagull.Integrations.Actions
{
    public class SerialPortActionConnection : Seagull.Integrations.IO.SerialPortConnection
    {
        IntegrationAction _actionProperties = null;
        /// <summary>
        /// Read actions pass their trigger event on as the stream-data event, while write actions
        /// get none; any other action type is rejected with ArgumentException.
        /// </summary>
        public SerialPortActionConnection(IntegrationAction actionProperties, ActionContext actionContext)
        {
            _connectedSerialPort = null;
            _actionContext = actionContext;

            if (actionProperties is ReadSerialPortAction)
            {
                _streamDataEvent = (actionProperties as ReadSerialPortAction).TriggerEvent;
            }
            else if (actionProperties is WriteSerialPortAction)
            {
                _streamDataEvent = null;
            }
            else
            {
                throw new ArgumentException("actionProperties");
            }

            _actionProperties = actionProperties;
        }

        public override bool Open(ActionContext actionContext)
        {
            // Returns false without opening anything when the action is not a read/write
            // serial-port action.
            var p = _actionProperties as ReadWriteSerialPortActionBase;
            if (p == null)
            {
                return false;
            }

            bool retValue = false;
            string traceMessage = null;
            // The connection logic uses the context given to the constructor; the context passed
            // here is used only for writing the trace message.
            retValue = OpenConnectionForSerialPortAction(p.UseInboundCounnection, p.Port, p.Encoding, out traceMessage);
            if (retValue && !string.IsNullOrEmpty(traceMessage))
            {
                //Record trace message if it is not empty.
                p.WriteMessage(actionContext, ActionMessageLevel.Trace, traceMessage);
            }

            return retValue;
        }

        public override void Close()
        {
            // Listening is stopped before any handover, so the cache never receives a port that is
            // still being listened on.
            StopListening();

            //Hand a newly opened serial port over to the connection cache.
            if (!_isConnectionFromStreamCache && _connectedSerialPort != null && _actionContext != null)
            {
                _actionContext.Connections.SetSerialPortConnection(_connectedSerialPort);
            }
        }

        /// <summary>
        /// Starts as true so that Close caches nothing until a port has actually been opened by
        /// this class.
        /// </summary>
        private bool _isConnectionFromStreamCache = true;
        private static System.IO.Ports.SerialPort GetInBoundSerialPortConnection(ActionContext actionContext)
        {
            object inboundConnection = null;
            // Yields null both when the entry is missing and when it holds something other than a
            // SerialPort.
            actionContext.Connections.TryGetValue("Integration Connection", out inboundConnection);
            if (inboundConnection is System.IO.Ports.SerialPort)
            {
                return (inboundConnection as System.IO.Ports.SerialPort);
            }

            return null;
        }

        private bool OpenConnectionForSerialPortAction(bool inBoundConnection, Seagull.Integrations.Integrations.SerialInterfacePort port, ActionTextEncoding encoding, out string traceMessage)
        {
            string actionName = _actionProperties.DisplayName;
            traceMessage = null;
            // Reset on each call, so a previous fresh open does not make Close cache a port that
            // was later taken from the cache.
            _isConnectionFromStreamCache = true;
            if (inBoundConnection)
            {
                VariableDictionary variables = _actionContext.Variables as VariableDictionary;
                // When this variable is present, the trigger has already set up the port; without
                // it an inbound action cannot work and throws.
                if (variables.Contains("SerialPortName"))
                {
                    //Means our Serial Port is initialized by formats from trigger
                    _connectedSerialPort = GetInBoundSerialPortConnection(_actionContext);
                    if (_connectedSerialPort == null)
                    {
                        throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_WriteSerialPortAction_InvalidInboundConnection, actionName, _actionContext.Variables["SerialPortName"]);
                    }
                    if (!_connectedSerialPort.IsOpen)
                    {
                        _connectedSerialPort.Open();
                    }
                    return true;
                }
                else
                {
                    throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_WriteSerialPortAction_UnableFindInBoundSerialPortName, actionName);
                }
            }
            else
            {
                // Looks up a cached port by name, baud rate, parity, data bits and stop bits; any
                // message from the cache comes back as traceMessage.
                _connectedSerialPort = _actionContext.Connections.GetSerialPortConnection(port.PortName, port.BaudRate, port.Parity, port.DataBits, port.StopBits, out traceMessage);
                if (_connectedSerialPort != null)
                {
                    if (!_connectedSerialPort.IsOpen)
                    {
                        _connectedSerialPort.Open();
                    }
                    return true;
                }

                // Cleared before opening, so that Close hands this new port to the cache for later
                // actions to reuse.
                _isConnectionFromStreamCache = false;
                _connectedSerialPort = Seagull.Integrations.Integrations.SerialInterfacePort.OpenConnection(port, encoding.ToSystemTextEncoding());
                if (_connectedSerialPort == null)
                {
                    throw new InvalidIntegrationActionException(Seagull.Integrations.Properties.Resources.Msg_WriteSerialPortAction_OpenConnectionToSerialPortFailed, actionName, port.PortName);
                }

                return true;
            }
        }
    }
}
