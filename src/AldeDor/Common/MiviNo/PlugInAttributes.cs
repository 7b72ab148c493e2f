/*
 * Two marker attributes that carry no data; only their presence on a target matters.
 */
using System;

namespace Common
{
    /// <summary>
    /// Symeren AI Sender専用DLLにつけるアトリビュート
    /// </summary>
    public class SdrAI_PlugIn : Attribute
    {
        public SdrAI_PlugIn()
        {
        }
    }
    public class SdrAI_PlugIn_Script : Attribute
    {
        public SdrAI_PlugIn_Script()
        {
        }
    }
}
