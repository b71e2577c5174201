/*
 * Declares two repositories, each binding its own type, a shell type and a record type to the
 * generic CoreRepository base and forwarding the host, filter factory and filename factory
 * unchanged.
 */
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;
using System;

namespace PRS.Avalonia
{
	public class JobDocumentModel : CoreRepository<JobDocumentModel, JobDocumentShell, JobDocument>
	{
		/// <summary>
		/// Callers must pass filename explicitly, even as null; the set repository below defaults
		/// it instead.
		/// </summary>
		public JobDocumentModel(IModelHost host, Func<Filter<JobDocument>> filter, Func<string>? filename) : base(host, filter, filename)
		{
		}
	}

	/// <summary>
	/// Despite its name, this repository holds JobDocumentSetMileStoneFile records.
	/// </summary>
	public class JobDocumentSetModel : CoreRepository<JobDocumentSetModel, JobDocumentSetShell, JobDocumentSetMileStoneFile>
	{
		public JobDocumentSetModel(IModelHost host, Func<Filter<JobDocumentSetMileStoneFile>> filter, Func<string>? filename = null) : base(host, filter, filename)
		{
		}
	}
}
