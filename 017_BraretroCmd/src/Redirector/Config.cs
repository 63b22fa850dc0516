using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

using Braretro.Cmd.Subscriptions;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Install;
using Braretro.Common.Logging;
 

namespace Braretro.Cmd.Redirector {
public class RedirectorFacade {
    private SubscriptionsStorage _subscriptionStorage;
    public RedirectorFacade() {
        _subscriptionStorage = new SubscriptionsStorage();
    }

    public bool IsInstalled() {
        return Installer.IsInstalled();
    }

    /// <summary>
    /// When the tool is not installed, an empty configuration with no redirects is returned.
    /// </summary>
    public RedirectorConfig LoadConfig() {
        if (IsInstalled()) {
            return LoadSubscriptionConfig();
        }
        return new RedirectorConfig();
    }

    private RedirectorConfig LoadSubscriptionConfig() {
        // Subscriptions with the same Id are reduced to the first one listed.
        IEnumerable<Subscription> subscriptions = 
            from s in _subscriptionStorage.ListSubscriptions() 
            group s by s.Id into g 
            select g.First();
        
        var redirects = new List<RedirectionsConfig>();
        foreach (var subscription in subscriptions) {
            foreach (var repo in subscription.Repos) {
                // Unsubscribed repos, and repos with no redirected domains, add no rules.
                if (repo.AppConfig != null && repo.AppConfig.RedirectedDomains != null && 
                    repo.Status != SubscriptionStatus.Unsubscribed) {

                    var config = new RedirectionsConfig {
                        ShortcutFile = Shortcuts.CmdLineFilePath(repo.InstallName, null, subscription.AllUsers),
                        DomainRules = (
                            from domain in repo.AppConfig.RedirectedDomains 
                            select ParseRuleOrNull(domain.Rule) into r 
                            where r != null 
                            select r).ToArray(),
                        InstallName = repo.InstallName
                    };
                    // A repo whose shortcut file is missing is skipped completely, even if its
                    // rules are valid.
                    if (!File.Exists(config.ShortcutFile)) {
                        LogManager.Current.Trace(LogManager.TraceLevel.Notice, 
                            "Skipping redirection rules defined for repo {0} - shortcut file {1} not found.", 
                            RepoName(repo), config.ShortcutFile);
                        continue;
                    }
                    // A repo is skipped only when none of its rules parsed; with partial failures
                    // it keeps the rules that did parse.
                    if (!config.DomainRules.Any()) {
                        // This might be confusing if only some of the patterns fail to parse
                        LogManager.Current.Trace(LogManager.TraceLevel.Notice, 
                            "Skipping redirection rules defined for repo {0} - failed to parse all domain rules defined for the repo.", 
                            RepoName(repo));
                        continue;
                    }
                    redirects.Add(config);
                }
            }
        }

        return new RedirectorConfig {
            Redirect = redirects.ToArray()
        };
    }

    private static string RepoName(SubscriptionRepo repo) {
        return repo.Image.PrintIdentifier(Images.TagDisplay.Trimmed, false);
    }

    /// <summary>
    /// Returns null if the rule nor parsable.
    /// </summary>
    private static Regex ParseRuleOrNull(string rule) {
        try {
            return RuleParser.Parse(rule);
        } catch (ArgumentException ex) {
            LogManager.Current.Trace(LogManager.TraceLevel.Notice, 
                "Failed to parse regular expression {0}. Exception: {1}. The pattern will be ignored.", 
                rule, ex);
        }
        return null;
    }
}

public class RedirectorConfig {
    public RedirectionsConfig[] Redirect = new RedirectionsConfig[0];
}

public class RedirectionsConfig {
    public Regex[] DomainRules = new Regex[0];
    public string ShortcutFile;
    public string InstallName;
}

/// <summary>
/// The domain patterns allow two special characters ".", and "*".
///
/// A * that does not follow a "." stands for any number of consecutive
///   characters within the host part.
///
/// Each "." that is not followed by a "*" is treated as a literal ".".
///
/// The pattern not starting with a ^ is assumed to match a specific domain with subdomains, e.g. example.com is transformed to ^.*://(?:.*\.)?example\.com(?:/.*)?$. Note that the resulting regex also optionally matches URLs to /other/ resources. It doesn't matter since the redirect rules are checked at the URLs root. 
///
/// The pattern not ending with a $ gets the (?:/.*)?$ suffix.
/// </summary>
public static class RuleParser {
    /// <summary>
    /// A '*' that does not follow '.' matches any run of characters within the host part; ".*"
    /// stays a regex wildcard.
    /// </summary>
    private static readonly Regex WildcardSelector = ToRegex("(?<!\\.)\\*");
    /// <summary>
    /// A '.' that is not followed by '*' is treated as a literal dot.
    /// </summary>
    private static readonly Regex DotSelector = ToRegex("\\.(?!\\*)");

    public static Regex Parse(string rule) {
        if (string.IsNullOrEmpty(rule))
            throw new ArgumentException("rule");

        // Dots are escaped before wildcards are replaced, otherwise the "." inside an inserted
        // pattern would be escaped too. Example: "*.example.com" becomes "[^/]*?\.example\.com".
        var pattern = DotSelector.Replace(rule, "\\."); // Escape dots first.
        pattern = WildcardSelector.Replace(pattern, "[^/]*?"); // Replace wildcard "*" with a non-greedy regexp.

        if (!pattern.StartsWith("^")) {
            // Example: "example.com" becomes "^.*://(?:.*\.)?example\.com(?:/.*)?$", which matches
            // the scheme and any subdomain.
            pattern = "^.*://(?:.*\\.)?" + pattern; // Since we don't expect the caller to put ^ prefix explicitly.
        }
        if (!pattern.EndsWith("$")) {
            pattern = pattern + "(?:/.*)?$"; // Since the callers rule is supposed to be a root of a domain.
        }

        return ToRegex(pattern);
    }

    private static Regex ToRegex(string pattern) {
        // Matching ignores case, so "Example.COM" and "example.com" are the same rule.
        return new Regex(pattern,
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
}
