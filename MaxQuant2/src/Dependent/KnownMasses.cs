/*
 * Builds a table of named mass shifts, each computed by MolUtil.CalcMonoMass from chemical formula
 * strings as a monoisotopic mass difference. It returns two parallel arrays: the masses as the
 * return value and the matching names through an out parameter. Names and masses are collected in
 * two lists that grow together. Both lists are then reordered by a single permutation from
 * ArrayUtils.Order over the masses, so index i in each array still describes the same entry. Every
 * call recomputes each mass and allocates new arrays.
 */
using BasicLib.Util;
using MsLib.Mol;

namespace MaxQuant2.Dependent
{
    public class KnownMasses
    {
        /// <summary>
        /// Callers must read mods and the returned array together: both have the same length, and
        /// mods[i] names the shift at index i.
        /// </summary>
        internal static double[] GetKnownMasses(out string[] mods)
        {
            // masses and modString are parallel, because every name is added right before its
            // mass; adding or removing only one side would pair each later name with the wrong
            // mass.
            var masses = new System.Collections.Generic.List<double>();
            var modString = new System.Collections.Generic.List<string>();
            modString.Add("Deamidation");
            // A shift is the mass gained minus the mass lost, so Deamidation is the mass of O
            // minus the mass of HN, while pure losses further down are a negated formula mass.
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("HN"));
            modString.Add("Oxidation");
            masses.Add(MolUtil.CalcMonoMass("O"));
            modString.Add("Reduction");
            masses.Add(-MolUtil.CalcMonoMass("O"));
            modString.Add("di-Oxidation");
            masses.Add(MolUtil.CalcMonoMass("O2"));
            modString.Add("tri-Oxidation");
            masses.Add(MolUtil.CalcMonoMass("O3"));
            modString.Add("Acetaldehyde");
            masses.Add(MolUtil.CalcMonoMass("C2H2"));
            modString.Add("Acetylation");
            masses.Add(MolUtil.CalcMonoMass("C2H2O"));
            modString.Add("di-Methylation");
            masses.Add(MolUtil.CalcMonoMass("C2H4"));
            modString.Add("tri-Methylation");
            masses.Add(MolUtil.CalcMonoMass("C3H6"));
            modString.Add("Formylation");
            masses.Add(MolUtil.CalcMonoMass("CO"));
            modString.Add("Loss of ammonia");
            masses.Add(-MolUtil.CalcMonoMass("NH3"));
            modString.Add("Loss of water");
            masses.Add(-MolUtil.CalcMonoMass("H2O"));
            modString.Add("Unmodified");
            masses.Add(0);
            modString.Add("Trp->Kynurenin");
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("C"));
            modString.Add("Methylation");
            masses.Add(MolUtil.CalcMonoMass("CH2"));
            modString.Add("Sulfide");
            masses.Add(MolUtil.CalcMonoMass("S"));
            modString.Add("Phosphorylation");
            masses.Add(MolUtil.CalcMonoMass("HPO3"));
            modString.Add("Carbamidomethyl");
            masses.Add(MolUtil.CalcMonoMass("H3C2NO"));
            modString.Add("Carboxymethyl");
            masses.Add(MolUtil.CalcMonoMass("H2C2O2"));
            modString.Add("Disulfide bond");
            // The three sulfide-bond entries share the subtraction of H8C4N2O2; Trisulfide and
            // Tetrasulfide add S and S2 on top of it, so neighbouring entries differ by one S.
            masses.Add(-MolUtil.CalcMonoMass("H8C4N2O2"));
            modString.Add("Trisulfide bond");
            masses.Add(MolUtil.CalcMonoMass("S") - MolUtil.CalcMonoMass("H8C4N2O2"));
            modString.Add("Tetrasulfide bond");
            masses.Add(MolUtil.CalcMonoMass("S2") - MolUtil.CalcMonoMass("H8C4N2O2"));
            modString.Add("Lys8");
            // Lys8 and Arg10 are each the difference between a formula written with Cx and Nx and
            // the same atom counts written with C and N.
            masses.Add(MolUtil.CalcMonoMass("Cx6Nx2") - MolUtil.CalcMonoMass("C6N2"));
            modString.Add("Arg10");
            masses.Add(MolUtil.CalcMonoMass("Cx6Nx4") - MolUtil.CalcMonoMass("C6N4"));
            modString.Add("Comp.:O-CH2");
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("CH2"));
            modString.Add("Comp.:O2-C2H3N");
            masses.Add(MolUtil.CalcMonoMass("O2") - MolUtil.CalcMonoMass("C2H3N"));
            modString.Add("Comp.:S-NH3O");
            masses.Add(MolUtil.CalcMonoMass("S") - MolUtil.CalcMonoMass("NH3O"));
            modString.Add("Comp.:O-H2");
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("H2"));
            modString.Add("Comp.:H2O3");
            masses.Add(MolUtil.CalcMonoMass("H2O3"));
            modString.Add("Comp.:-H8C4N2O2");
            masses.Add(-MolUtil.CalcMonoMass("H8C4N2O2"));
            modString.Add("GlyGly");
            masses.Add(MolUtil.CalcMonoMass("H6C4N2O2"));
            modString.Add("Comp.:H2O4");
            masses.Add(MolUtil.CalcMonoMass("H2O4"));
            modString.Add("Comp.:C5H4");
            masses.Add(MolUtil.CalcMonoMass("C5H4"));
            modString.Add("Comp.:C6H10");
            masses.Add(MolUtil.CalcMonoMass("C6H10"));
            modString.Add("Comp.:C3H6O2");
            masses.Add(MolUtil.CalcMonoMass("C3H6O2"));
            modString.Add("Comp.:C3H4O2");
            masses.Add(MolUtil.CalcMonoMass("C3H4O2"));
            modString.Add("Comp.:-CH2");
            masses.Add(-MolUtil.CalcMonoMass("CH2"));
            modString.Add("Comp.:C");
            masses.Add(MolUtil.CalcMonoMass("C"));
            modString.Add("Comp.:O-NH3");
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("NH3"));
            modString.Add("Didehydro");
            masses.Add(-MolUtil.CalcMonoMass("H2"));
            modString.Add("Dethiomethyl");
            masses.Add(-MolUtil.CalcMonoMass("H4CS"));
            modString.Add("Comp.:C2H4-O");
            masses.Add(MolUtil.CalcMonoMass("C2H4") - MolUtil.CalcMonoMass("O"));
            modString.Add("Comp.:13C-12C");
            masses.Add(MolUtil.CalcMonoMass("Cx") - MolUtil.CalcMonoMass("C"));
            modString.Add("CarbamidomethylDTT");
            masses.Add(MolUtil.CalcMonoMass("H8C4O2S2"));
            modString.Add("Comp.:O-H2");
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("H2"));
            modString.Add("Comp.:O-C2H4");
            masses.Add(MolUtil.CalcMonoMass("O") - MolUtil.CalcMonoMass("C2H4"));
            modString.Add("Comp.:-C2H2O2");
            masses.Add(-MolUtil.CalcMonoMass("C2H2O2"));
            // order is an index permutation computed from the masses only; the names play no part
            // in the ordering.
            int[] order = ArrayUtils.Order(masses.ToArray());
            // Applying the same order to the names keeps each name aligned with its mass after the
            // reordering.
            mods = ArrayUtils.SubArray(modString.ToArray(), order);
            return ArrayUtils.SubArray(masses.ToArray(), order);
        }
    }
}
