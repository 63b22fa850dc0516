/*
 * Builds a fixed set of rewrite rules that make debugger log text comparable between runs. It
 * blanks noisy entries and replaces run-specific values with fixed placeholders: handles,
 * addresses, process and thread ids, user names, security identifiers, and generated folder or
 * file names. The constructor adds a lowercase step and one regex rule to this composition, then
 * fills that regex rule with pattern and replacement pairs in a fixed order. The path-taking
 * constructor builds the same defaults, then loads patterns from a JSON file, or writes the
 * defaults to it when the file does not exist yet. Only the regex rule's patterns go to or come
 * from JSON; the lowercase step is added in every case.
 */
using System.IO;

namespace TelvoVex.Common.Debugger.Logs {
    /// <summary>
    /// A composition of two child rules, a lowercase step and a regex rule; the regex rule's
    /// patterns can also be saved to or loaded from a JSON file.
    /// </summary>
    public class NormalizationRule : CompositionRule {
        /// <summary>
        /// The regex rule that is also registered as a child, kept here so the constructor can keep
        /// adding patterns to it and the JSON methods can save or load them; it is set in the
        /// parameterless constructor, which the path-taking constructor runs first through this().
        /// </summary>
        private RegexRule _regexRule = null;

        /// <summary>
        /// Sets up the default normalization. After the two children are registered, every pattern
        /// goes into the regex rule. A pattern with an empty replacement deletes what it matches;
        /// patterns that start with ^ and end in .* take in the rest of the line, so the entry is
        /// blanked rather than shortened.
        /// </summary>
        public NormalizationRule() : base() {
            // Registered ahead of the regex rule; most patterns below are written in lowercase,
            // while some, such as the Param, Users and SandboxCache ones, keep capital letters.
            this.AddRule(new LowercaseRule());

            // Created before any pattern exists; every pattern added below goes into this one
            // instance.
            this._regexRule = new RegexRule();

            // Registered as the second child, after the lowercase step, and before its patterns
            // are filled in.
            this.AddRule(this._regexRule);

            // Blanks any entry whose quoted path is exactly \device\afd\endpoint; because the
            // closing quote is part of the pattern, a longer path under that folder, such as
            // \device\afd\endpoint\x, does not match.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*path\:""\\device\\afd\\endpoint"".*",
                    ""
                )
            );

            // Blanks entries whose quoted path is exactly \device\condrv; as above, the closing
            // quote keeps subpaths from matching.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*path\:""\\device\\condrv"".*",
                    ""
                )
            );

            // Blanks every entry with func:ntclose anywhere in it; the match works by prefix, so
            // any function name that starts with ntclose is dropped too.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*func\:ntclose.*",
                    ""
                )
            );

            // Blanks entries for func:getwindowlong and, because the pattern is only a prefix, for
            // any function name that begins with it.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*func\:getwindowlong.*",
                    ""
                )
            );

            // Blanks entries for func:setwindowlong and any longer function name that begins with
            // it.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*func\:setwindowlong.*",
                    ""
                )
            );

            // Removes a leading pair of hex values and the colon after them, but not the space
            // that follows: 0x1a2b, 0x3c4d: func:x becomes " func:x". Only a prefix at the very
            // start of the text matches.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^0x\w+, 0x\w+\:",
                    ""
                )
            );

            // Blanks entries that mention a registry path ending in a numbered subkey of
            // sessionsfr, such as ...\sessionsfr\3; at least one digit must follow the backslash.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*software\\citrix\\sessionsfr\\\d+.*",
                    ""
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\Users\\(?!Public\\)[^\\""]+",
                    @"\Users\[USER]"
                )
            );

            // Hides the elapsed time: "Time consumed so far: 1532 ms" becomes "Time consumed so
            // far: XXX ms". Only decimal digits between the colon and " ms" match.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Time consumed so far: \d+ ms",
                    @"Time consumed so far: XXX ms"
                )
            );

            // Masks the first parameter's value only when a comma and space follow it, so a ParamN
            // that ends the entry keeps its value; Param2 to Param5 below use the same shape.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Param1\: 0x\w+, ",
                    @"Param1: 0xXXXXXXXX, "
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Param2\: 0x\w+, ",
                    @"Param2: 0xXXXXXXXX, "
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Param3\: 0x\w+, ",
                    @"Param3: 0xXXXXXXXX, "
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Param4\: 0x\w+, ",
                    @"Param4: 0xXXXXXXXX, "
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Param5\: 0x\w+, ",
                    @"Param5: 0xXXXXXXXX, "
                )
            );

            // Accepts handle: with or without one space before the value and always writes it
            // without the space, so "handle: 0x1f4" and "handle:0x1f4" normalize alike.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"handle\: ?0x\w+",
                    @"handle:0xXXXXXXXX"
                )
            );

            // Masks address:0x values written without a space; the spaced form paired with a
            // parameter has its own pattern further down.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"address\:0x\w+",
                    @"address:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"caller\:0x\w+",
                    @"caller:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"callback\:0x\w+",
                    @"callback:0xXXXXXXXX"
                )
            );

            // Like the ParamN patterns, iostatus and information values are masked only when a
            // comma and space follow them.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"iostatus\:0x\w+, ",
                    @"iostatus:0xXXXXXXXX, "
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"information\:0x\w+, ",
                    @"information:0xXXXXXXXX, "
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"event\:0x\w+",
                    @"event:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"file\:0x\w+",
                    @"file:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"completionpacket\:0x\w+",
                    @"completionpacket:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"object\:0x\w+",
                    @"object:0xXXXXXXXX"
                )
            );

            // Collapses a whole run of semicolon-separated handles into one placeholder, whatever
            // the count: objects:0x10;0x20;0x30 becomes "objects:0xXXXXXXXX, ...".
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"objects\:(0x\w+;?)+",
                    @"objects:0xXXXXXXXX, ..."
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"pdatain\:0x\w+",
                    @"pdatain:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"poptionalentropy\:0x\w+",
                    @"poptionalentropy:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"pdataout\:0x\w+",
                    @"pdataout:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"ppromptstruct\:0x\w+",
                    @"ppromptstruct:0xXXXXXXXX"
                )
            );

            // Masks only four to eight word characters after 0x. disposition:0x1 has too few and
            // stays as it is. In disposition:0x123456789 the greedy match takes eight characters,
            // so the result is disposition:0xXXXXXXXX9.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"disposition\:0x\w{4,8}",
                    @"disposition:0xXXXXXXXX"
                )
            );

            // Path: and OutHandle: use the spaced form, with one space between the colon and the
            // 0x value.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"Path\: 0x\w+",
                    @"Path: 0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"OutHandle\: 0x\w+",
                    @"OutHandle: 0xXXXXXXXX"
                )
            );

            // Hides the hex-named cache folder and keeps the backslashes on both sides; the value
            // must be followed by a backslash to match.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\SPOON\\CACHE\\0x\w+\\",
                    @"\SPOON\CACHE\0xXXXXXXXXXXXX\"
                )
            );

            // Masks security identifiers that begin S-1-5-21 and follow a backslash. The four
            // number groups need at least 9, 8, 8 and 3 digits, so
            // \S-1-5-21-123456789-12345678-12345678-1001 is replaced, while one whose last group
            // is 12 stays as it is.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\S-1-5-21-\d{9,}-\d{8,}-\d{8,}-\d{3,}",
                    @"\S-1-5-21-XXXXXXXXXX-XXXXXXXXXX-XXXXXXXXXX-XXXX"
                )
            );

            // The same identifier shape inside sid:"...", with both quotes kept in the
            // replacement.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"sid:""S-1-5-21-\d{9,}-\d{8,}-\d{8,}-\d{3,}""",
                    @"sid:""S-1-5-21-XXXXXXXXXX-XXXXXXXXXX-XXXXXXXXXX-XXXX"""
                )
            );

            // HMod: uses the spaced form, like Path: and OutHandle: above.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"HMod\: 0x\w+",
                    @"HMod: 0xXXXXXXXX"
                )
            );

            // Masks a spaced address and parameter pair in one match, so this parameter value is
            // hidden only when it directly follows such an address.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"address\: 0x\w+, parameter\: 0x\w+",
                    @"address: 0xXXXXXXXX, parameter: 0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"address\:0x\w+",
                    @"address:0xXXXXXXXX"
                )
            );

            // Replaces the word characters after \SandboxCache\ with a fixed-length placeholder,
            // however long the original name is.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\SandboxCache\\\w+",
                    @"\SandboxCache\XXXXXXXXXXXXXXXX"
                )
            );

            // Sandbox folder names come in two forms: followed by a backslash inside a longer
            // path, or followed by the closing quote at the end of a path. Each form keeps its
            // trailing character in the replacement.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\Sandboxes\\\w+\\",
                    @"\Sandboxes\XXXXXXXXXXXXXXXX\"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\Sandboxes\\\w+""",
                    @"\Sandboxes\XXXXXXXXXXXXXXXX"""
                )
            );

            // Replaces any backslash-prefixed name of word characters ending in .tmp: \a1b2.tmp
            // becomes \XXXX.tmp. A name with a character outside \w, such as a tilde, does not
            // match here; the temp pattern at the end covers tilde names under a temp folder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\\w+\.tmp",
                    @"\XXXX.tmp"
                )
            );

            // Deletes pid:, tid:, tick: and duration: fields together with their trailing comma
            // and space. pid: and tick: take any word characters, so "pid:0x1a4, " goes whole.
            // tid: and duration: need decimal digits, so "tid:0x1c, " is not removed here; the ",
            // tid:0x" pattern further down can mask it instead.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"pid:\w+, ",
                    ""
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"tid:\d+, ",
                    ""
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"tick:\w+, ",
                    ""
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"duration:\d+, ",
                    ""
                )
            );

            // Catches pid: values that the deletion above does not, such as "pid: 0x1a4" with a
            // space that \w+ cannot cross, or a value with no comma and space after it; the result
            // drops the 0x prefix: pid:XXXX.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"pid:\s*0x\w+",
                    @"pid:XXXX"
                )
            );

            // Target and source process values take the same shape and also lose their 0x prefix
            // in the placeholder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"targetprocess:\s*0x\w+",
                    @"targetprocess:XXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"sourceprocess:\s*0x\w+",
                    @"sourceprocess:XXXX"
                )
            );

            // thread: values get a four-character placeholder instead of the usual eight.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"thread\:0x\w+",
                    @"thread:0xXXXX"
                )
            );

            // Window and owner values are masked the same way as the other colon-joined hex
            // fields, with \w+ taking any word characters after 0x.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"window\:0x\w+",
                    @"window:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"owner\:0x\w+",
                    @"owner:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"viewsize\:0x\w+",
                    @"viewsize:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"address1\:0x\w+",
                    @"address1:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"address2\:0x\w+",
                    @"address2:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"routine\:0x\w+",
                    @"routine:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"restart\:0x\w+",
                    @"restart:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"single\:0x\w+",
                    @"single:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"service\:0x\w+",
                    @"service:0xXXXXXXXX"
                )
            );

            // length: values also get a four-character placeholder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"length\:0x\w+",
                    @"length:0xXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"completionpacket\:0x\w+",
                    @"completionpacket:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"iocompletion\:0x\w+",
                    @"iocompletion:0xXXXXXXXX"
                )
            );

            // Folds any volume number into one name: \device\harddiskvolume3\ becomes
            // \device\harddiskvolumeX\. The backslash after the number is required.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\harddiskvolume\d+\\",
                    @"\harddiskvolumeX\"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"timeout\:0x\w+",
                    @"timeout:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"processid\:0x\w+",
                    @"processid:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"token\:0x\w+",
                    @"token:0xXXXXXXXX"
                )
            );

            // Only values preceded by a comma and space match, so async: at the start of an entry
            // keeps its value.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", async\:0x\w+",
                    @", async:0xXXXXXXXX"
                )
            );

            // Removes ", path:"?"" and ", path:"?x"", including the leading comma, so the entry
            // reads as if it had no path field; a longer quoted path does not match.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", path\:""\?.?""",
                    ""
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"resultlength\:0x\w+",
                    @"resultlength:0xXXXXXXXX"
                )
            );

            // Hides the four hex digits in this temp log name: path:"c:\windows\temp\msic1a2f.log"
            // becomes path:"c:\windows\temp\msicXXXX.log". The unescaped dot before log matches
            // any character.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"path:""c:\\windows\\temp\\msic[0-9a-f]{4}.log""",
                    @"path:""c:\windows\temp\msicXXXX.log"""
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"module\:0x\w+",
                    @"module:0xXXXXXXXX"
                )
            );

            // Masks only this function's return value and keeps the rest of the entry.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:createactctxw, ret\:0x\w+",
                    @"func:createactctxw, ret:0xXXXXXXXX"
                )
            );

            // Folds the current control-set alias and numbered sets into one name:
            // \currentcontrolset\ and \controlset001\ both become \controlsetXXX\. The numbered
            // form needs exactly three digits.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\(currentcontrolset|controlset\d\d\d)\\",
                    @"\controlsetXXX\"
                )
            );

            // Masks the session number in object paths: sessions\2\basenamedobjects becomes
            // sessions\X\basenamedobjects.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"sessions\\\d+\\basenamedobjects",
                    @"sessions\X\basenamedobjects"
                )
            );

            // "window (1234) (current process=5678)" becomes "window (XXX) (current
            // process=XXXXX)"; both numbers must be decimal.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"window \(\d+\) \(current process=\d+\)",
                    @"window (XXX) (current process=XXXXX)"
                )
            );

            // Masks a candidate and peb pair only when both appear together in this order. From
            // here on, most patterns take only a-f and 0-9 after 0x, unlike the \w+ patterns
            // above, which accept any word character.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"candidate: 0x[a-f0-9]+, peb: 0x[a-f0-9]+",
                    @"candidate: 0xXXXX, peb: 0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", instance:0x[a-f0-9]+",
                    @", instance:0xXXXXXXXX"
                )
            );

            // Any braced run of hex digits and hyphens after ...volume\ becomes the placeholder
            // identifier, whatever its length.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"mountpoints2\\cpc\\volume\\\{[-a-f0-9]+\}",
                    @"mountpoints2\cpc\volume\{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}"
                )
            );

            // This form needs a comma and space after the value and keeps both.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:createwindowexw, ret:0x[a-f0-9]+, ",
                    @"func:createwindowexw, ret:0xXXXXXXXX, "
                )
            );

            // The parent value is masked only when ", classname:" directly follows it; that text
            // stays.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"parent:0x[a-f0-9]+, classname:",
                    @"parent:0xXXXXXXXX, classname:"
                )
            );

            // Masks the return value of each listed window, class and service function. The comma
            // after the value is required, so a return value that ends the entry stays, and the
            // replacement is a four-character placeholder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:registerclassexw, ret:0x[a-f0-9]+,",
                    @"func:registerclassexw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:registerclassexa, ret:0x[a-f0-9]+,",
                    @"func:registerclassexa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:registerclassw, ret:0x[a-f0-9]+,",
                    @"func:registerclassw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:registerclassa, ret:0x[a-f0-9]+,",
                    @"func:registerclassa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:setwindowshookexw, ret:0x[a-f0-9]+,",
                    @"func:setwindowshookexw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:setwindowshookexa, ret:0x[a-f0-9]+,",
                    @"func:setwindowshookexa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:createwindowexw, ret:0x[a-f0-9]+,",
                    @"func:createwindowexw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:createwindowexa, ret:0x[a-f0-9]+,",
                    @"func:createwindowexa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getclassnamew, ret:0x[a-f0-9]+,",
                    @"func:getclassnamew, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getclassnamea, ret:0x[a-f0-9]+,",
                    @"func:getclassnamea, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getclassinfow, ret:0x[a-f0-9]+,",
                    @"func:getclassinfow, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getclassinfoa, ret:0x[a-f0-9]+,",
                    @"func:getclassinfoa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getclassinfoexw, ret:0x[a-f0-9]+,",
                    @"func:getclassinfoexw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getclassinfoexa, ret:0x[a-f0-9]+,",
                    @"func:getclassinfoexa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:findwindoww, ret:0x[a-f0-9]+,",
                    @"func:findwindoww, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:findwindowexw, ret:0x[a-f0-9]+,",
                    @"func:findwindowexw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:findwindowa, ret:0x[a-f0-9]+,",
                    @"func:findwindowa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:findwindowexa, ret:0x[a-f0-9]+,",
                    @"func:findwindowexa, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:openservicea, ret:0x[a-f0-9]+,",
                    @"func:openservicea, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:openscmanagerw, ret:0x[a-f0-9]+,",
                    @"func:openscmanagerw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:openscmanagera, ret:0x[a-f0-9]+,",
                    @"func:openscmanagera, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getwindowthreadprocessid, ret:0x[a-f0-9]+,",
                    @"func:getwindowthreadprocessid, ret:0xXXXX,"
                )
            );

            // Return values of the window-long functions; the W and A variants each have their own
            // entry.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getwindowlongw, ret:0x[a-f0-9]+,",
                    @"func:getwindowlongw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:getwindowlonga, ret:0x[a-f0-9]+,",
                    @"func:getwindowlonga, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:setwindowlongw, ret:0x[a-f0-9]+,",
                    @"func:setwindowlongw, ret:0xXXXX,"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"func:setwindowlonga, ret:0x[a-f0-9]+,",
                    @"func:setwindowlonga, ret:0xXXXX,"
                )
            );

            // Keeps everything from func:ntcreatethreadex up to the argument field through $1 and
            // masks only the argument value; because .* is greedy, the last ", argument:" in the
            // entry is the one replaced.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(func:ntcreatethreadex, .*), argument:0x[a-f0-9]+",
                    @"$1, argument:0xXXXXXXXX"
                )
            );

            // Like most of the patterns below, this masks a field only when a comma and space come
            // before it, and keeps that separator in the replacement.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", dwnewword:0x[a-f0-9]+",
                    @", dwnewword:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", hwnd:0x[a-f0-9]+",
                    @", hwnd:0xXXXXXXXX"
                )
            );

            // Hex ", tid:0x" values get a four-character placeholder, unlike the decimal tid:
            // fields deleted earlier.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", tid:0x[a-f0-9]+",
                    @", tid:0xXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", actctx:0x[a-f0-9]+",
                    @", actctx:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", watch:0x[a-f0-9]+",
                    @", watch:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", scmanager:0x[a-f0-9]+",
                    @", scmanager:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", fnaddy:0x[a-f0-9]+",
                    @", fnaddy:0xXXXXXXXX"
                )
            );

            // These forms put a space, not a comma, before the field name, and teb:, completion
            // port: and workerfactory follow the same shape; workerfactory's quotes around the
            // value are kept.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @" module 0x[a-f0-9]+",
                    @" module 0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @" teb: 0x[a-f0-9]+",
                    @" teb: 0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @" completion port:0x[a-f0-9]+",
                    @" completion port:0xXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @" workerfactory '0x[a-f0-9]+'",
                    @" workerfactory '0xXXXXXXXX'"
                )
            );

            // A decimal thread number between spaces: " thread 412 " becomes " thread XXXX "; both
            // spaces are required.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @" thread \d+ ",
                    @" thread XXXX "
                )
            );

            // Masks the number after any \sessions\ segment, not only before basenamedobjects:
            // \sessions\1\windows becomes \sessions\XX\windows.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\\sessions\\\d+",
                    @"\sessions\XX"
                )
            );

            // Both the braretro and spoon cache folders are written as braretro\cache, so logs from
            // either layout compare equal.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(braretro|spoon)\\cache\\0x[a-f0-9]+",
                    @"braretro\cache\0xXXXXXXXXXXXXXXXX"
                )
            );

            // Masks the address at the end of this fixed message text.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"static dependency entrypoint for 0x[a-f0-9]+",
                    @"static dependency entrypoint for 0xXXXXXXXX"
                )
            );

            // Blanks an entry that mentions pipe\ followed by a name with dots and digits; without
            // ^, the leading .* still starts the match at the beginning of that line, so the whole
            // line is emptied.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @".*pipe\\mojo[.0-9]+.*",
                    ""
                )
            );

            // process:0x needs a trailing comma; the placeholder keeps it.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"process:0x[a-f0-9]+,",
                    @"process:0xXXXX,"
                )
            );

            // Also takes in any hex digits directly in front of hwndinterface:, so
            // 12abhwndinterface:3f becomes hwndinterface:xxxx.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"[0-9a-f]+hwndinterface:[0-9a-f]+",
                    @"hwndinterface:xxxx"
                )
            );

            // Log folder names made of digits and the letter t, such as code\logs\123t456, become
            // a fixed placeholder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"code\\logs\\[0-9t]+",
                    @"code\logs\xxxxxx"
                )
            );

            // Masks the numeric storage folder and the hyphenated hex cache name after it in one
            // match.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"code\\webstorage\\\d+\\cachestorage\\[0-9a-f-]+",
                    @"code\webstorage\x\cachestorage\xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx"
                )
            );

            // A numbered workspace-storage folder becomes eight x characters, whatever its digit
            // count; the backups pattern below does the same.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"code\\user\\workspacestorage\\\d+",
                    @"code\user\workspacestorage\xxxxxxxx"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"code\\backups\\\d+",
                    @"code\backups\xxxxxxxx"
                )
            );

            // A cached-data folder named in lowercase hex gets a fixed placeholder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"code\\cacheddata\\[0-9a-f]+",
                    @"code\cacheddata\xxxxxxxxxxxxxxxxxxxx"
                )
            );

            // Group 1 keeps the text up to the first ", s:0x" after the function name, and group 2
            // keeps everything after the value. (?:,|$) makes the hex run end at a comma or at the
            // end of the text. Example: "func:closesocket, s:0x2b4, ret:0" becomes
            // "func:closesocket, s:0xXXXX, ret:0". The other socket functions below work the same
            // way.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:closesocket.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:wsaconnect.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            // func:connect is a prefix of func:connectex, so this pattern also matches connectex
            // entries; both produce the same replacement.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:connect.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:connectex.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:getsockname.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:getpeername.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:sendto.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:wsasendto.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"(.*func:listen.*?), s:0x[a-f0-9]+((?:,|$).*)",
                    @"${1}, s:0xXXXX${2}"
                )
            );

            // Buffer and overlapped-structure pointers are masked only when a comma and space come
            // before them.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", buf:0x[a-f0-9]+",
                    @", buf:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", lpbuffers:0x[a-f0-9]+",
                    @"lpbuffers:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", lpoverlapped:0x[a-f0-9]+",
                    @", lpoverlapped:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", lpcompletionroutine:0x[a-f0-9]+",
                    @", lpcompletionroutine:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", icmphandle:0x[a-f0-9]+",
                    @", icmphandle:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", requestdata:0x[a-f0-9]+",
                    @", requestdata:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", replybuffer:0x[a-f0-9]+",
                    @", replybuffer:0xXXXXXXXX"
                )
            );

            // Socket values get a four-character placeholder, matching the s: fields above.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", socket:0x[a-f0-9]+",
                    @", socket:0xXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", lphlookup:0x[a-f0-9]+",
                    @", lphlookup:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", hlookup:0x[a-f0-9]+",
                    @", hlookup:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", binding:0x[a-f0-9]+",
                    @", binding:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", adapteraddresses:0x[a-f0-9]+",
                    @", adapteraddresses:0xXXXXXXXX"
                )
            );

            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @", sizepointer:0x[a-f0-9]+",
                    @", sizepointer:0xXXXXXXXX"
                )
            );

            // ".exe (1234) *" becomes ".exe (xxxx) *"; the number must be decimal and the space
            // and asterisk after it are required.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"\.exe \([0-9]+\) \*",
                    @".exe (xxxx) *"
                )
            );

            // "connection request (57) " becomes "connection request (xxx) "; the trailing space
            // is required.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                   @"connection request \([0-9]+\) ",
                   @"connection request (xxx) "
                )
            );

            // Faulting
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*lvl:log, func:faultinregkeysif, log:""faulting in cached copy of.*",
                    @""
                )
            );

            // Blanks this exact warning only when its error code is 0xc0000034; the same warning
            // with another code stays. The two spaces before "error:" must match as written.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"^.*lvl:wrn, func:_lokopensandboxedkey, log:""failed to open faulted-in virtual key with desired access.  error: 0xc0000034.*",
                    @""
                )
            );

            // Windows Isolation
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"basenamedobjects\\isoscope_[a-z0-9]+_ieframe",
                    @"basenamedobjects\isoscope_xxxx_ieframe"
                )
            );

            // Masks the four generated parts of an isolation-scope object name; each part must
            // consist of lowercase letters or digits.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"basenamedobjects\\isoscope_[a-z0-9]+_iso_sm_e_[a-z0-9]+_[a-z0-9]+_[a-z0-9]+",
                    @"basenamedobjects\isoscope_xxx_iso_sm_e_xxxx_xxxx_xx"
                )
            );

            // Masks the two colon-separated generated fields and keeps the sm0: prefix and the
            // trailing suffix.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"basenamedobjects\\local\\sm0:[a-z0-9]+:[a-z0-9]+:wilstaging",
                    @"basenamedobjects\local\sm0:xxxx:xxx:wilstaging"
                )
            );

            // A hwndinterface: name under basenamedobjects with a letters-and-digits suffix gets
            // its own placeholder.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"basenamedobjects\\hwndinterface:[a-z0-9]+",
                    @"basenamedobjects\hwndinterface:xxxxxx"
                )
            );

            // Masks the decimal pid and tid and a five-part hyphenated hex identifier; the
            // brackets and parentheses are escaped so that they match literally.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"basenamedobjects\\\[coreui\]-pid\([0-9]+\)-tid\([0-9]+\) [a-f0-9]+-[a-f0-9]+-[a-f0-9]+-[a-f0-9]+-[a-f0-9]+",
                    @"basenamedobjects\[coreui]-pid(xxxx)-tid(xxxx) xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx"
                )
            );

            // A braced hex-and-hyphen name ending in .dat becomes the placeholder identifier,
            // whatever its length.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"{[-a-f0-9]+\}\.dat",
                    @"{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}.dat"
                )
            );

            // scodef: followed by decimal digits becomes scodef:XXXX.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"scodef:[0-9]+",
                    @"scodef:XXXX"
                )
            );

            // Covers temp file names of hex digits and tildes, which \\\w+\.tmp cannot match once
            // a tilde is present: temp\~df3a.tmp becomes the fixed placeholder name.
            this._regexRule.AddRule(
                new RegexRule.RegexPattern(
                    @"temp\\[~a-f0-9]+\.tmp",
                    @"temp\XXXXXXXXXXXXXXXXXXXX.tmp"
                )
            );
        }

        /// <summary>
        /// Builds the default rules, then ties them to a JSON file. A null or empty path leaves the
        /// defaults as they are. An existing file is read into the regex rule. A missing file is
        /// created holding the defaults, so the next construction with the same path reads it back.
        /// </summary>
        public NormalizationRule(string jsonFilePath) : this() {
            if (!string.IsNullOrEmpty(jsonFilePath)) {
                // File.Exists returns false for a directory or a path that cannot be checked, and
                // then the write branch runs; for a directory path, File.Create throws.
                if (File.Exists(jsonFilePath))
                    this.ReadFromJson(jsonFilePath);
                else
                    this.WriteToJson(jsonFilePath);
            }
        }

        /// <summary>
        /// Saves only the regex rule's patterns, not the lowercase step. Path.GetFullPath resolves
        /// a relative path against the current directory, so GetDirectoryName returns a folder even
        /// for a bare name such as rules.json.
        /// </summary>
        public void WriteToJson(string jsonFilePath) {
            // Parent folders are created first, because File.Create does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(jsonFilePath)));

            // File.Create truncates an existing file, so the new content fully replaces the old,
            // and the using block closes the stream even if serialization throws.
            using (FileStream stream = File.Create(jsonFilePath)) {
                this._regexRule.WriteToJson(stream);
            }
        }

        /// <summary>
        /// Loads the regex rule's patterns from the file. File.OpenRead throws
        /// FileNotFoundException when the file is missing; the path-taking constructor avoids that
        /// by checking File.Exists first. The using block releases the file even when parsing
        /// fails.
        /// </summary>
        public void ReadFromJson(string jsonFilePath) {
            using (FileStream stream = File.OpenRead(jsonFilePath)) {
                this._regexRule.ReadFromJson(stream);
            }
        }
    }
}
