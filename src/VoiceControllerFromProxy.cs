/*
 * Bridges a voice recogniser to the helper socket. CChangeModes and CAddKeyword commands pass
 * straight to the controller, and each result it raises is wrapped in SVoiceResult and sent back.
 * All subscriptions are made once in the constructor and kept for the object's life.
 */
using System.Net;

using Velletra.Base.Net;

using Velletra.Comm;


namespace Velletra.SystemProxy
{
    /// <summary>
    /// Hands voice mode and keyword commands that arrive on the socket to the recogniser, and
    /// sends each of its results back.
    /// </summary>
    public class VoiceControllerFromProxy
    {
        private readonly NetGlobSocketTCP socket;
        private IVoiceController controller;

        public VoiceControllerFromProxy(IVoiceController controllerImpl, NetGlobSocketTCP socket)
        {
            this.controller = controllerImpl;
            this.socket = socket;

            controller.responseAction += Controller_Response;
            socket.GetReceiveEvent<CChangeModes>().Event += Recv_ChangeModes;
            socket.GetReceiveEvent<CAddKeyword>().Event += Recv_AddKeyword;
        }

        /// <summary>
        /// Results go out as they arrive, with no request id to pair them with a command.
        /// </summary>
        private void Controller_Response(VoiceResult result)
        {
            var e = new SVoiceResult();
            e.voiceResult = result;
            socket.SendGlob(e);
        }

        /// <summary>
        /// The source address and port are not used; commands act whoever sent them.
        /// </summary>
        private void Recv_ChangeModes(CChangeModes eventdata, IPAddress sourceaddress, int sourceport)
        {
            controller.ChangeModes(eventdata.mode);
        }

        private void Recv_AddKeyword(CAddKeyword eventdata, IPAddress sourceaddress, int sourceport)
        {
            controller.AddKeyword(eventdata.newKeyword);
        }
    }
}
