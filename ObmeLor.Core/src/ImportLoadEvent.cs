/*
 * Delegate that returns a CoreTable for a type, a field list and an ID.
 */
using System;

namespace ObmeLor.Core;

public delegate CoreTable ImportLoadEvent(object sender, Type type, string[] fields, string ID);
