/*
 * Declares the three document set tag kinds and a named folder contract.
 */
using System;

using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum JobDocumentSetTagType
    {
        Discipline, Type, Category
    }

    public interface IJobDocumentSetFolder
    {
        String Name { get; set; }
    }
}
