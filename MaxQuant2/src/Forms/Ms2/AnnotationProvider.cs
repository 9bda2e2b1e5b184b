/*
 * Finds annotation providers, which turn a peptide hit and a list of observed fragment masses into
 * peak annotations for a given mass analyzer, fragmentation type and settings. GetProviderTypes
 * maps each provider's Name to its type. It first takes the concrete subclasses compiled into this
 * assembly, then the subclasses found in matching DLLs beside the executable. Each candidate is
 * created once, only to read its Name. Callers create their own instance from the returned type
 * and can set KnowlegebasePath on it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BasicLib.Util;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Fragment;

namespace MaxQuant2.Forms.Ms2
{
    public abstract class AnnotationProvider
    {
        public abstract PeakAnnotation[] ProvideAnnotation(PeptideHit peptide,
            IList<double> observedMasses, string massanalyzer,
            FragmentationType fragmentation,
            FragmentSpectrumSettings settings);

        public abstract string Name { get; }
        public abstract string KnowlegebasePath { set; }

        public static Dictionary<string, Type> GetProviderTypes()
        {
            // Besides the program's own types, only DLLs next to the executable whose names end in
            // "AnnotationProvider.dll" are scanned.
            var dllfiles = Directory.GetFiles(FileUtils.executablePath, "*ANNOTATIONPROVIDER.DLL");
            // Keyed by Name. Two built-in providers with the same Name make dict.Add throw, while
            // a duplicate from a DLL is caught below and not added.
            var dict = new Dictionary<string, Type>();
            // Providers built into the program itself are found among its own concrete subclasses.
            foreach (Type type in typeof(AnnotationProvider).Assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(AnnotationProvider)) && !type.IsAbstract)
                {
                    // Built-in providers need a public parameterless constructor, because
                    // Activator.CreateInstance is called without arguments and nothing here
                    // catches its failure.
                    dict.Add(((AnnotationProvider)Activator.CreateInstance(type)).Name, type);
                }
            }

            foreach (string file in dllfiles)
            {
                // Cuts the bare file name without its extension out of the full path, e.g.
                // C:\App\FooAnnotationProvider.dll gives FooAnnotationProvider, because
                // Assembly.Load takes an assembly name rather than a path.
                var dllname = file.Substring(file.LastIndexOf("\\") + 1, file.ToLower().IndexOf(".dll", StringComparison.InvariantCulture) - file.LastIndexOf("\\") - 1);
                var dll = Assembly.Load(dllname);
                var types = dll.GetTypes();

                foreach (Type type in types)
                {
                    // Every type in the DLL is created to test it. Abstract types, types without a
                    // public parameterless constructor, constructor errors and a duplicate Name
                    // all throw, and the empty catch skips them.
                    try
                    {
                        var obj = Activator.CreateInstance(type);

                        if (obj is AnnotationProvider)
                        {
                            var provider = (AnnotationProvider)obj;
                            dict.Add(provider.Name, type);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return dict;
        }
    }
}
