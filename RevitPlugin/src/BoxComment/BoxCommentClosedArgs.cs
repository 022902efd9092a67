/*
 * Carries two flags that a closed comment window reports to whoever handles its Closed event.
 */
using System;

namespace RevitPlugin.BoxComment
{
    internal class BoxCommentClosedArgs : EventArgs
    {
        public bool ReloadRequired;
        public bool ProjectChanged;
    }
}
