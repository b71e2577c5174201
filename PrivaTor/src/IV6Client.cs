/*
 * Contract for a disposable client to a V6 system, covering connection checks, project lookup,
 * variations, elevations, bills of materials and drawing sets.
 */
using System;
using System.Collections.Generic;
using PrivaTor.Integrations.V6;

namespace PrivaTor
{
    public interface IV6Client: IDisposable
    {
        bool IsConnected { get;  }

        bool CheckConnection();
    
        V6Project GetProject(string jobNumber, string sourceRef);
        IEnumerable<V6Project> GetProjects();

        List<V6Variation> GetVariations(V6Project project); 

        V6BOM GetBOM(V6Project project, int[] quoteitems);

        /// <summary>
        /// Unlike the other GetBOM, this overload selects by a variation string and elevation
        /// numbers.
        /// </summary>
        V6BOM GetBOM(V6Project project,string variation, int[] elevations);

        List<V6Elevation> GetElevations(V6Project project, string variationid);

        V6Drawings GetDrawingSet(V6Project project, int itemnumber);
    }
}
