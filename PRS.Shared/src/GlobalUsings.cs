// Global using directives

global using System;
global using System.Collections.Generic;
global using System.ComponentModel;
global using System.Linq;
global using System.Runtime.CompilerServices;
global using System.Runtime.InteropServices;
global using System.Text;
global using System.Text.RegularExpressions;
global using System.Threading;
global using System.Threading.Tasks;

global using Selnoto.Classes;

global using CsvHelper;
global using TypeConverterAttribute = CsvHelper.Configuration.Attributes.TypeConverterAttribute;

global using ObmeLor.Core;
global using ObmeLor.DynamicGrid;
global using ObmeLor.Wpf;
global using ObmeLor.Wpf.DynamicGrid;
