namespace PelvaZa.Core.Render {
    /// <summary>
    /// Used to render text representations of assembly parsed data structures
    /// </summary>
    public class AsmConfig {

        /// <summary>
        /// Renders a signature argument list with spaces inside the 
        /// parentheses.
        /// </summary>
        public bool SpaceInsideParens;
        /// <summary>
        /// Renders a signature argument list with spaces and commas separating
        /// each Parameter.
        /// </summary>
        public bool SpaceBetweenArgCommas;
        /// <summary>
        /// Renders a class extends block with or without spaces before and
        /// after the brace delimiters.
        /// </summary>
        public bool SpaceInsideBraces;
        /// <summary>
        /// Renders array dimensions with or without spaces between dimensions
        /// </summary>
        public bool SpaceBetweenArrayCommas;
        /// <summary>
        /// Renders a space character between a member and the opening
        /// parenthesis.
        /// </summary>
        public bool SpaceBeforeArgs;
        /// <summary>
        /// Renders a generic parameter with a space on the inside of the angle
        /// brace delimiters.   
        /// </summary>
        public bool SpaceInsideGenericParams;
        /// <summary>
        /// Renders a space character between a member name and the opening
        /// generic parameter.
        /// </summary>
        public bool SpaceBeforeGenericParams;
        /// <summary>
        /// Renders space characters between each generic parameter argument
        /// </summary>
        public bool SpaceBetweenGenericArgCommas;

        /// <summary>
        /// Defaults render a space before argument lists and after commas in generic arguments, and
        /// no other optional spaces.
        /// </summary>
        public AsmConfig() {
            SpaceInsideParens = false;
            SpaceBetweenArgCommas = false;
            SpaceInsideBraces = false;
            SpaceBetweenArrayCommas = false;
            SpaceBeforeArgs = true;
            SpaceInsideGenericParams = false;
            SpaceBeforeGenericParams = false;
            SpaceBetweenGenericArgCommas = true;
        }

    }

}
