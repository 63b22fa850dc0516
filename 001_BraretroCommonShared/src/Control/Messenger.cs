using System;
using System.Text;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Shared.Control
{
    /// <summary>
    /// This is a placeholder class that provides access to the message classes.
    /// </summary>
    public static class Messenger
    {
        #region Message
        /// <summary>
        /// This is a base class that provides ability to generate textual messages.
        /// </summary>
        public class Message
        {
            #region --- Privates ---
            /// <summary>
            /// Stays null for messages built through the protected constructor; only the parsing
            /// constructor fills it, with an empty array when there are no arguments.
            /// </summary>
            private string[] _aMessageArgs;
            #endregion

            #region --- Properties ---
            /// <summary>
            /// This can be used to forcibly ignore tokens, this is meant for testing purposes only as all
            /// messages will then be treated as legit paths, no matter what security token, if any, is given
            /// with it.
            /// </summary>
            public static bool? IgnoreToken { get; set; }

            /// <summary>
            /// The specified command this message represents.   This property
            /// must be overriden.
            /// </summary>
            public virtual string CommandString
            {
                // The base type has no command, so constructing a plain Message from a string
                // throws here. Each message type must override this.
                get { throw new NotImplementedException("The command property must be overridden."); }
            }

            /// <summary>
            /// The message arguments
            /// </summary>
            protected string[] MessageArgs
            {
                get
                {
                    return _aMessageArgs;
                }
            }
            #endregion

            #region --- Construction ---
            /// <summary>
            /// Empty for derivative use.
            /// </summary>
            protected Message()
            {
            }

            /// <summary>
            /// A constructor which takes a serialized message and re-constitutes it into
            /// an object interface.
            /// </summary>
            /// <param name="sMessage">The serialized message.</param>
            public Message(string sMessage)
            {
                int nIndex;
                string sToken;
                bool bArgless = false;

                // get the index of the first delimiter.
                nIndex = sMessage.IndexOf(';');
                if (nIndex < 0)
                {
                    // A message needs at least one ';' to separate the token from the command, so
                    // text without one is rejected before any token check.
                    throw new ArgumentException("Invalid message length.");
                }

                // get the token, bail if it is empty.
                sToken = sMessage.Substring(0, nIndex);
                // A null IgnoreToken counts as false, so tokens are checked unless it is set to
                // true.
                if (IgnoreToken ?? false)
                {
                    // ignore token.   This is not verified.
                }
                else
                if ((string.IsNullOrEmpty(sToken)) || (!Util.ValidateIdentityToken(sToken)))
                {
                    // Note that there is really no reason why the message itself should even log that the
                    // validation failed.    The caller can then look at the message in the debugger, and see the failure for
                    // themselves.   This way the hacker gets very little in terms of useful messages.
                    throw new ArgumentException("Invalid message construction.");
                }

                // get command and param data.
                int nStartIndex = nIndex;
                // The search starts just past the first delimiter, so the token's own ';' is never
                // mistaken for the end of the command.
                nIndex = sMessage.IndexOf(';', nStartIndex + 1);

                // if there are no parameters at all, then there is no further delimiter.   In that case
                // set the index to the end of the string so that the rest of this works OK.
                if (nIndex < 0)
                {
                    nIndex = sMessage.Length;
                    bArgless = true;
                }
                // For "tok;ping" the command is "ping", the arguments are empty, and bArgless is
                // set. For "tok;command;a;b" the command is "command", and the text after the
                // second ';' goes to ParseParams.
                string sCommand = sMessage.Substring(nStartIndex + 1, nIndex - nStartIndex - 1);
                // The case-insensitive match means "PING" is accepted as "ping". A message of
                // another type is rejected here before its arguments are read.
                if (!sCommand.Equals(CommandString, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Invalid message type.");
                }

                // "tok;ping;" is not argless. Splitting the empty remainder gives one empty
                // argument, not zero.
                if (bArgless)
                {
                    // Argless messages get an empty array rather than null, so derived
                    // constructors can always read MessageArgs.Length.
                    _aMessageArgs = new string[0];
                }
                else
                {
                    // get all the params.
                    string sParams = sMessage.Substring(nIndex + 1);
                    // ParseParams and CommandString are virtual and run here, inside the base
                    // constructor, before any derived constructor body. Overrides must not rely on
                    // derived instance fields, which are still unset at this point.
                    string[] algoParams = ParseParams(sParams);
                    _aMessageArgs = new string[algoParams.Length];
                    for (var i = 0; i < algoParams.Length; i ++)
                    {
                        _aMessageArgs[i] = algoParams[i];
                    }            
                }
            }
            #endregion

            #region --- Misc ---
            /// <summary>
            /// Returns the command portion of a serialized message, or null if there is none.
            /// </summary>
            /// <param name="message">The serialized message.</param>
            /// <returns>The command name.</returns>
            public static string GetCommand(string message)
            {
                // Reads the command without checking the token, so the message type can be picked
                // before a typed constructor does the full validation. Returns null when there is
                // no ';' at all.
                int nStartIndex = message.IndexOf(';');
                if (nStartIndex < 0)
                {
                    return null;
                }
                int nEndIndex = message.IndexOf(';', nStartIndex + 1);
                if (nEndIndex < 0)
                {
                    // With no second delimiter the command runs to the end, so "tok;ping" yields
                    // "ping".
                    nEndIndex = message.Length;
                }

                return message.Substring(nStartIndex + 1, nEndIndex - nStartIndex - 1);
            }

            /// <summary>
            /// This parses the parameters from a message string into a string
            /// array.
            /// </summary>
            /// <param name="sParams">The parameter portion of the message.</param>
            /// <returns>The parsed parameters.</returns>
            protected virtual string[] ParseParams(string sParams)
            {
                // Empty entries are kept, so "a;;b" yields three arguments, the middle one empty.
                return sParams.Split(';');
            }

            /// <summary>
            /// Serializes the message into a string
            /// </summary>
            /// <returns>A serialized message</returns>
            public override string ToString()
            {
                // A new identity token is generated on every call, so two serializations of the
                // same message can differ.
                return Util.GenerateIdentityToken() + ";" + CommandString;
            }


            /// <summary>
            /// '%' is escaped as well as ';', so an escaped value never contains a bare delimiter
            /// and unescaping gives back the input. "a;b%" becomes "a%3Bb%25". Null and empty
            /// values pass through unchanged.
            /// </summary>
            protected static string _Escape(string sRaw)
            {
                if (string.IsNullOrEmpty(sRaw))
                    return sRaw;

                var Temp = new StringBuilder();

                for (int nIndex = 0; nIndex < sRaw.Length; nIndex++)
                {
                    char c = sRaw[nIndex];
                    switch (c)
                    {
                        case ';':
                            Temp.Append("%3B");
                            break;
                        case '%':
                            Temp.Append("%25");
                            break;
                        default:
                            Temp.Append(c);
                            break;
                    }
                }

                return Temp.ToString();
            }

            protected static string _Unescape(string sEscaped)
            {
                if (string.IsNullOrEmpty(sEscaped))
                    return sEscaped;
                // "%3B" is replaced before "%25". An escaped literal "%3B" is stored as "%253B",
                // which does not contain "%3B", so it comes back as "%3B" rather than ';'.
                return sEscaped.Replace("%3B", ";").Replace("%25", "%");
            }
            #endregion
        }
        #endregion

        #region PingMessage
        /// <summary>
        /// This defines the structure of a ping message used by braretro to determine when another
        /// instance of itself is running.
        /// </summary>
        public class PingMessage : Message
        {
            #region Public Constants
            /// <summary>
            /// The ping message command
            /// </summary>
            public static string Command = "ping";
            #endregion

            #region --- Properties ---
            /// <summary>
            /// The command information.
            /// </summary>
            public override string CommandString
            {
                get
                {
                    return Command;
                }
            }
            #endregion

            #region --- Construction ---
            /// <summary>
            /// An empty constructor for derivative use.
            /// </summary>
            public PingMessage()
            {

            }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="sMessage">The serialized message.</param>
            public PingMessage(string sMessage)
                : base(sMessage)
            {
            }
            #endregion
        }
        #endregion

        #region CommandMessage
        public class CommandMessage : Message
        {
            #region Public Constants
            /// <summary>
            /// The command message string.
            /// </summary>            
            public static string Command = "command";

            /// <summary>
            /// Each command which can be given to braretro.exe.
            /// </summary>
            [RenameSymbol(false)]
            public enum CommandTypes
            {
                /// <summary>
                /// Command types travel by name, through ToString and Enum.Parse. Renaming a member
                /// changes the message format, while renumbering it does not.
                /// </summary>
                GetProperty = 0,
                ExecSpoonCommand = 1,
                GetSpoonCommandStatus = 2,
                LaunchSpoonShell = 3,
                RefreshRedirectorConfig = 4
            }

            /// <summary>
            /// For the GetProperty command, the property which can be
            /// retrieved.
            /// </summary>
            [RenameSymbol(false)]
            public enum Property
            {
                DeviceId = 0
            }
            #endregion

            #region --- Privates ---
            private string _sDomain;
            private string _sReferrer;
            private CommandTypes _cmd;
            private string _param;
            #endregion

            #region --- PublicProperties ---
            /// <summary>
            /// The command information.
            /// </summary>
            public override string CommandString
            {
                get
                {
                    return Command;
                }
            }

            /// <summary>
            /// The domain in the URL that the user is trying to navigate to.
            /// </summary>
            public string Domain
            {
                get
                {
                    return _sDomain;
                }
            }

            /// <summary>
            /// The domain of the current URL that the user is on.
            /// </summary>
            public string Referrer
            {
                get
                {
                    return _sReferrer;
                }
            }

            public CommandTypes CommandType
            {
                get
                {
                    return _cmd;
                }
            }

            /// <summary>
            /// The parameter for the command.
            /// </summary>
            public string Parameter
            {
                get
                {
                    return _param;
                }
            }
            #endregion

            #region --- Public Methods ---
            /// <summary>
            /// Full party constructor
            /// </summary>
            /// <param name="sDomain">The domain being navigated to.</param>
            /// <param name="sReferrer">The domain of the current URL.</param>
            /// <param name="command">The command to perform.</param>
            /// <param name="sParam">The parameter for the command.</param>
            public CommandMessage(string sDomain, string sReferrer, CommandTypes command, string sParam)
            {
                _sDomain = sDomain;
                _sReferrer = sReferrer;
                _cmd = command;
                _param = sParam;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="sMessage">The serialized message.</param>
            public CommandMessage(string sMessage)
                : base(sMessage)
            {
                // Once the override above succeeds, this check always sees four entries. It still
                // guards against a different ParseParams being used.
                if (MessageArgs.Length != 4)
                {
                    throw new ArgumentException("Invalid message length.");
                }

                _sDomain = MessageArgs[0];
                _sReferrer = MessageArgs[1];
                // Parsing ignores case. An unknown name throws ArgumentException from Enum.Parse.
                _cmd = (CommandTypes)Enum.Parse(typeof(CommandTypes), MessageArgs[2], true);
                _param = MessageArgs[3];
            }

            /// <summary>
            /// Serializer
            /// </summary>
            /// <returns>A serialized message</returns>
            public override string ToString()
            {
                // The wire format is token;command;domain;referrer;type;param. The field order
                // must match the indexes read in the parsing constructor, and the parameter stays
                // last so it can hold ';'.
                return base.ToString() + ";" + _sDomain + ";" + _sReferrer + ";" + _cmd.ToString() + ";" + _param;
            }

            /// <summary>
            /// Splits the parameters into exactly four pieces; the last piece keeps any remaining delimiters.
            /// </summary>
            /// <param name="sParams">The parameter portion of the message.</param>
            /// <returns>The four parameters.</returns>
            protected override string[] ParseParams(string sParams)
            {
                // Splits on the first three delimiters only. "d;r;ExecSpoonCommand;x;y" gives
                // ["d", "r", "ExecSpoonCommand", "x;y"]. With fewer than three delimiters it
                // throws, so the result always has four entries.
                string[] algoPiecesRet = new string[4];

                int nStartIndex = -1;
                int nEndIndex = -1;
                for (int i = 0; i < 3; ++i)
                {
                    nStartIndex = nEndIndex;
                    nEndIndex = sParams.IndexOf(';', nStartIndex + 1);
                    if (nEndIndex < 0)
                    {
                        throw new ArgumentException("Invalid message length.");
                    }
                    algoPiecesRet[i] = sParams.Substring(nStartIndex + 1, nEndIndex - nStartIndex - 1);
                }
                // The last piece is everything after the third delimiter, so the parameter may
                // itself contain ';'.
                algoPiecesRet[3] = sParams.Substring(nEndIndex + 1);

                return algoPiecesRet;
            }
            #endregion
        }
        #endregion

        #region GetRedirecterRulesMessage
        /// <summary>
        /// Defines the structure of a command that a client uses to retrieve
        /// redirection rules.
        /// </summary>
        public class GetRedirectorRulesMessage : Message
        {
            public const string Command = "getrules";
            public override string CommandString { get { return Command; } }

            public GetRedirectorRulesMessage(string msg)
                : base(msg)
            {
            }
         }
        #endregion

        #region BrowseMessage
        /// <summary>
        /// This defines the structure of a message sent to a redirector to
        /// navigate to a specified URL.
        /// </summary>
        public class BrowseMessage : Message
        {
            #region Public Constants
            /// <summary>
            /// The browse message string.
            /// </summary>
            public static string Command = "browse";
            #endregion

            #region --- Privates ---
            private string _url;
            private string _trackingId;
            #endregion

            #region --- PublicProperties ---
            /// <summary>
            /// The command information.
            /// </summary>
            public override string CommandString
            {
                get
                {
                    return Command;
                }
            }

            /// <summary>
            /// The URL to navigate to.
            /// </summary>
            public string Url
            {
                get
                {
                    return _url;
                }
            }

            /// <summary>
            /// The tracking identifier sent with the request.
            /// </summary>
            public string TrackingId
            {
                get
                {
                    return _trackingId;
                }
            }
            #endregion

            #region --- Public Methods ---
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="sMessage">The serialized message.</param>
            public BrowseMessage(string sMessage)
                : base(sMessage)
            {
                // The argument order is URL then tracking identifier, matching the order ToString
                // writes them.
                _url = MessageArgs[0];
                _trackingId = MessageArgs[1];
            }

            /// <summary>
            /// Serializer
            /// </summary>
            /// <returns>A serialized message</returns>
            public override string ToString()
            {
                return base.ToString() + ";" + _url + ";" + _trackingId;
            }

            /// <summary>
            /// Splits the parameters on the last delimiter only, so the URL may itself contain ';'.
            /// </summary>
            /// <param name="sParams">The parameter portion of the message.</param>
            /// <returns>The parsed parameters.</returns>
            protected override string[] ParseParams(string sParams)
            {
                int nIndex = sParams.LastIndexOf(';');
                if (nIndex < 0)
                {
                    return new string[] { sParams };
                }
                return new string[] { sParams.Substring(0, nIndex), sParams.Substring(nIndex + 1) };
            }
            #endregion
        }
        #endregion
    }
}
