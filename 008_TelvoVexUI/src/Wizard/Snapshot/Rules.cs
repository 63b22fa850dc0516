/*
 * Holds six rules in a fixed order. Execute runs each rule against the wizard and appends every
 * non-null page to the end of the NextPage chain, so pages appear in rule order.
 */
using System.Collections.Generic;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot {
    public class Rules {
        private PostSnapConfigWizard _wizard;
        private List<Rule>           _rules;

        public Rules(PostSnapConfigWizard wizard) {
            this._wizard = wizard;
            this._rules = new List<Rule>();
            this._rules.Add(new Rule(OfficeIsolation.CheckFor, OfficeIsolation.CreateWizard));
            this._rules.Add(new Rule(ExcelAddIn.CheckFor, ExcelAddIn.DoProcessing));
            this._rules.Add(new Rule(Office.CheckFor, Office.DoProcessing));
            this._rules.Add(new Rule(JDEdwards.CheckFor, JDEdwards.DoProcessing));
            this._rules.Add(new Rule(SAP.CheckFor, SAP.DoProcessing));
            this._rules.Add(new Rule(Win10SystemFiles.CheckFor, Win10SystemFiles.DoProcessing));
        }

        /// <summary>
        /// Each append walks from StartPage to the current tail. A rule that returns null adds no
        /// page, but its action may already have changed the configuration.
        /// </summary>
        public void Execute() {
            foreach (var rule in this._rules) {
                var page = rule.Execute(this._wizard);
                if (page != null) {
                    if (this._wizard.StartPage == null) {
                        this._wizard.StartPage = page;
                    }
                    else {
                        var node = this._wizard.StartPage;
                        while (node.NextPage != null) {
                            node = node.NextPage;
                        }
                        node.NextPage = page;
                    }
                }
            }
        }
    }
}
