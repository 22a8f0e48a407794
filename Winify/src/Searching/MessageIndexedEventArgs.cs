/*
 * Event data that holds a Gotify connection, application and incoming message. All three are set
 * once by the public constructor and are read-only afterwards.
 */
namespace Winify.Searching
{
    using System;
    using Gotify;

    public class MessageIndexedEventArgs : EventArgs
    {
        /// <summary>
        /// This constructor is private, so from outside the three-argument constructor is the only
        /// way to build an instance.
        /// </summary>
        private MessageIndexedEventArgs()
        { }

        public MessageIndexedEventArgs(GotifyConnection connection,
            GotifyApplication application,
            GotifyMessageIncoming message) : this()
        {
            Connection = connection;
            Application = application;
            Message = message;
        }

        public GotifyConnection Connection { get; }

        public GotifyApplication Application { get; }

        public GotifyMessageIncoming Message { get; }
    }
}
