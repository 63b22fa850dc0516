/*
 * Identifies the session and launch this process runs under. It reads both ids from environment
 * variables and serializes them as a data contract together with an app id and config hash. The
 * first instance constructed becomes the process-wide one.
 */
using System;
using System.Runtime.Serialization;
using Braretro.Cmd.Images;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Containers {

[DataContract]
public class ContainerSession
{
    [DataMember(Name = "appId")]
    public string AppId;

    [DataMember(Name = "configHash")]
    public string ConfigHash;

    [DataMember(Name = "id")]
    public readonly string Id;

    [DataMember(Name = "launchId")]
    public readonly string LaunchId;

    private static ContainerSession _current;

    /// <summary>This process's session: the first one made here.</summary>
    public static ContainerSession Current {
        // Reading Current before any instance exists builds one. That constructor stores itself in
        // _current, so every later read returns the same object.
        get { return _current ?? new ContainerSession(); }
    }

    public ContainerSession() {
        Id = EnvVars.GetEnvVar(EnvVars.TURBOCONTAINERSESSIONID);
        // Without the environment variable, each new instance gets a fresh 32-character GUID with
        // no dashes.
        if (Id == null) Id = Guid.NewGuid().ToString().Replace("-", ""); // Consistent container sessions
        LaunchId = EnvVars.GetEnvVar(EnvVars.TURBOLAUNCHID);
        LogManager.Current.Trace(LogManager.TraceLevel.DEBUG, "Container session id: {0} launch id: {1}", Id, LaunchId);
        if (_current == null) _current = this;
    }

    public bool EqualsId(string otherId) {
        return String.Equals(Id, otherId);
    }
}
}
