using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Halfling.Network
{
    /// <summary>
    /// Wrapper around the .NET UDP Sockets that allows us to simulate non-virtual methods.
    /// </summary>
    public partial class NonVirtualSocket : IDisposable
    {
        #region Events
        /// <summary>
        /// Event invoked when data is received by the socket.
        /// </summary>
        public event PacketReceiveHandler PacketReceivedAsync;
        #endregion

        /// <summary>
        /// The maximum size of a packet that can be sent or received.  This should be large enough
        /// to accomodate a single MTU ( which is 1500 bytes), less overhead from protocol headers.
        /// </summary>
        public int MaxPacketSize => 1200;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="udpV4">The UPD socket that will use IPv4, or null.</param>
        /// <param name="udpV6">The UPD socket that will use IPv6, or null.</param>
        /// <param name="ownsSockets">True to have this class aggregate ownership of the sockets,
        /// and thus Close() and Dispose() them.</param>
        public NonVirtualSocket( UdpClient udpV4, UdpClient udpV6, Boolean ownsSockets )
        {
            // Receive arguments and their buffers are recycled through this pool, so a steady
            // stream of packets does not allocate a new buffer for each receive.
            _socketAsyncEventArgsPool = new ConcurrentStack<SocketAsyncEventArgs>();

            // Each socket must match its family because SendPacket chooses the socket from the
            // destination's address family.
            if( udpV4 != null && udpV4.Client.AddressFamily != AddressFamily.InterNetwork )
                throw new ArgumentException( "'udpV4' must use IPV4.", nameof( udpV4 ) );

            if( udpV6 != null && udpV6.Client.AddressFamily != AddressFamily.InterNetworkV6 )
                throw new ArgumentException( "'udpV6' must use IPV6.", nameof( udpV6 ) );

            _udpV4 = udpV4;
            _udpV6 = udpV6;
            _ownsSockets = ownsSockets;

            // Kick off the async calls
            if( _udpV4 != null )
                ReceiveAsyncFrom( _udpV4.Client, new IPEndPoint( IPAddress.Any, 0 ) );

            if( _udpV6 != null )
                ReceiveAsyncFrom( _udpV6.Client, new IPEndPoint( IPAddress.IPv6Any, 0 ) );
        }

        #region IDisposable implementation
        /// <summary>
        /// Called to cleanup any resources used by this class.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Closes communication with the remote host.
        /// </summary>
        public void Close()
        {
            // When the sockets belong to the caller they stay open; the caller closes them.
            if( _ownsSockets == true )
            {
                _udpV4?.Close();
                _udpV6?.Close();
            }
        }

        /// <summary>
        /// Sends a packet to the remote host.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="destination">The destination (ip address and port).</param>
        public void SendPacket( MessageData data, IPEndPoint destination )
        {
            if( data == null )
                throw new ArgumentNullException( nameof( data ) );

            if( destination == null )
                throw new ArgumentNullException( nameof( destination ) );

            // 1200 bytes leaves 300 bytes of a 1500-byte MTU for IP and UDP headers.
            if( data.Length > MaxPacketSize )
                throw new InvalidOperationException( $"Cannot send packets larger than {MaxPacketSize} bytes. Attempted to send {data.Length} bytes." );

            switch( destination.AddressFamily )
            {
                case AddressFamily.InterNetwork:
                    if( _udpV4 != null )
                        _udpV4.Send( data.GetStream( true ).GetBuffer(), data.Length, destination );
                    else
                        throw new InvalidOperationException( $"Attempting to send to a IPV4 address but we have no IPV4 socket." );

                    break;

                case AddressFamily.InterNetworkV6:
                    if( _udpV6 != null )
                        _udpV6.Send( data.GetStream( true ).GetBuffer(), data.Length, destination );
                    else
                        throw new InvalidOperationException( $"Attempting to send to a IPV6 address but we have tno IPV6 socket." );

                    break;

                default:
                    throw new NotSupportedException( $"IP address family '{destination.AddressFamily}' is not supported." );
            }
        }
        #endregion

        /// <summary>
        /// ReceiveFromAsync returns false when it finished synchronously, and then Completed is not
        /// raised. The handler is called directly and the loop posts the next receive. Looping
        /// rather than recursing keeps the stack flat when many datagrams are already waiting.
        /// </summary>
        private void ReceiveAsyncFrom( Socket socket, IPEndPoint receiveFrom )
        {
            Boolean finished;
            do
            {
                if( _socketAsyncEventArgsPool.TryPop( out SocketAsyncEventArgs socketArgs ) == false )
                {
                    socketArgs = new SocketAsyncEventArgs();
                    // Every buffer is MaxPacketSize bytes. A larger datagram completes with
                    // MessageSize.
                    socketArgs.SetBuffer( new Byte[MaxPacketSize], 0, MaxPacketSize );
                    socketArgs.Completed += OnReceivedAsync;
                }
                // A receive overwrites RemoteEndPoint with the sender, so it is reset to the
                // wildcard before each reuse. UserToken keeps the wildcard so the handler can post
                // the next receive with it.
                socketArgs.RemoteEndPoint = receiveFrom;
                socketArgs.UserToken = receiveFrom;

                try
                {
                    finished = !socket.ReceiveFromAsync( socketArgs );
                }
                catch( ObjectDisposedException )
                {
                    // Close() ran while a packet was being handled: receiving ends here, as it
                    // does for a receive that Close() aborts.
                    _socketAsyncEventArgsPool.Push( socketArgs );
                    return;
                }
                if( finished == true )
                    OnReceivedAsync( null, socketArgs );
            } while( finished == true );
        }

        private void OnReceivedAsync( Object sender, SocketAsyncEventArgs e )
        {
            // Read before the finally pushes these args back to the pool for reuse.
            IPEndPoint receiveFrom = ( IPEndPoint )e.UserToken;
            try
            {
                switch( e.SocketError )
                {
                    case SocketError.Success:
                        // packetData is disposed as soon as the handlers return, so a handler must
                        // not keep it.
                        using( MessageData packetData = MessageData.Alloc( e.Buffer, e.Offset, e.BytesTransferred ) )
                            PacketReceivedAsync?.Invoke( packetData, ( IPEndPoint )e.RemoteEndPoint );

                        break;
                    // The return still runs the finally, so the args go back to the pool, but no
                    // further receive is posted on this socket.
                    case SocketError.OperationAborted:
                        return;
                    // These are ignored, and receiving continues. A datagram too large for the
                    // buffer is dropped.
                    case SocketError.MessageSize:
                    case SocketError.NetworkReset:
                    case SocketError.ConnectionReset:
                        break;
                    default:
                        throw new SocketException( ( Int32 )e.SocketError );
                }
            }
            finally
            {
                _socketAsyncEventArgsPool.Push( e );
            }

            // A null sender means ReceiveAsyncFrom called this directly, and its loop already
            // posts the next receive. Posting another one here would start a second receive loop.
            if( sender != null )
                ReceiveAsyncFrom( ( Socket )sender, receiveFrom );
        }
    }

    public partial class NonVirtualSocket : IVirtualSocket
    {
        private readonly ConcurrentStack<SocketAsyncEventArgs> _socketAsyncEventArgsPool;
        private readonly UdpClient _udpV4;
        private readonly UdpClient _udpV6;
        private readonly Boolean _ownsSockets;
    }
}
