/*
 * Declares a marker attribute that carries no data and has no members.
 */
using System;

namespace ObmeLor.Core;

public class DoNotPersist : Attribute
{
    
}
