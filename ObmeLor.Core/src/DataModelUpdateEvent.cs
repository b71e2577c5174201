/*
 * Declares a callback type that takes a section string and a DataModel.
 */
using System;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public delegate void DataModelUpdateEvent(String section, DataModel model);
