/*
 * Stand-in, compiled only off Windows: Mono's Windows Forms has no Form.DpiChanged (a .NET 4.7
 * event), so SetupWindow could not even be constructed there. Inside namespace TelleMex.Manager
 * the name Form binds to this class; Mono never changes a window's DPI, so nothing raises it.
 */
using System;

namespace TelleMex.Manager
{
    internal class Form : System.Windows.Forms.Form
    {
#pragma warning disable CS0067
        /// <summary>
        /// Never raised under Mono.
        /// </summary>
        public new event EventHandler DpiChanged;
#pragma warning restore CS0067
    }
}
