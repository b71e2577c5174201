/*
 * Declares a meeting item with a title and free-text notes.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IMeetingItem
    {
        public String Title { get; set; }
        
        public String Notes { get; set; }
    }
}
