using System;
using System.Runtime.Serialization;
using Braretro.Cmd.Containers;

namespace Braretro.Cmd.Output
{
    /// <summary>
    /// One event of the machine-readable output (--format=rpc): written as a JSON line, and read
    /// back by the studio. Members left at their default are not written.
    /// </summary>
    [DataContract]
    public class RpcOutput
    {
        [DataMember(Name = "event", EmitDefaultValue = false)] public string Event { get; set; }
        [DataMember(Name = "message", EmitDefaultValue = false)] public string Message { get; set; }
        [DataMember(Name = "value", EmitDefaultValue = false)] public string Value { get; set; }
        [DataMember(Name = "type", EmitDefaultValue = false)] public string Type { get; set; }
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name { get; set; }
        [DataMember(Name = "url", EmitDefaultValue = false)] public string Url { get; set; }
        [DataMember(Name = "hash", EmitDefaultValue = false)] public string Hash { get; set; }
        [DataMember(Name = "eula", EmitDefaultValue = false)] public string Eula { get; set; }
        [DataMember(Name = "args", EmitDefaultValue = false)] public string[] Args { get; set; }
        [DataMember(Name = "appExitCode", EmitDefaultValue = false)] public int? AppExitCode { get; set; }
        [DataMember(Name = "containerId", EmitDefaultValue = false)] public string ContainerId { get; set; }
        [DataMember(Name = "containerName", EmitDefaultValue = false)] public string ContainerName { get; set; }
        [DataMember(Name = "meta", EmitDefaultValue = false)] public ContainerMeta Meta { get; set; }
        [DataMember(Name = "stopResult", EmitDefaultValue = false)] public ContainerStateResult StopResult { get; set; }
        [DataMember(Name = "state", EmitDefaultValue = false)] public string State { get; set; }
        [DataMember(Name = "remoteDisconnected", EmitDefaultValue = false)] public bool RemoteDisconnected { get; set; }
        [DataMember(Name = "percentage", EmitDefaultValue = false)] public string Percentage { get; set; }
        [DataMember(Name = "currentSize", EmitDefaultValue = false)] public string CurrentSize { get; set; }
        [DataMember(Name = "totalSize", EmitDefaultValue = false)] public string TotalSize { get; set; }
        [DataMember(Name = "sessionId", EmitDefaultValue = false)] public string SessionId { get; set; }
        [DataMember(Name = "pid", EmitDefaultValue = false)] public int Pid { get; set; }

        public RpcOutput()
        {
            SessionId = RcpOutputInfo.ContainerSession?.Id;
            Pid = RcpOutputInfo.Pid;
        }

        public RpcOutput(string message) : this()
        {
            Message = message;
        }

        public RpcOutput(string format, params object[] args) : this(args == null || args.Length == 0 ? format : string.Format(format, args))
        {
        }
    }
}
