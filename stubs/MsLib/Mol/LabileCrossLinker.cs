// Stand-in for MsLib.Mol.LabileCrossLinker of the maker's library, which can't be had: a cross-linker
// that falls apart in MS/MS. It has the mass it adds to two linked peptides, the remnant
// modifications it leaves on them, the ways (links) it falls apart into two remnants, and the
// modification of a peptide carrying a hydrolysed linker at one end only (mono-link).
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Mol
{
	public class LabileCrossLinker
	{
		public LabileCrossLinker(string name, double linkerMass, string monoLink, LabileCrossLinkerLink[] links)
		{
			Name = name;
			LinkerMass = linkerMass;
			MonoLink = monoLink;
			Links = links;
			Modifications = links.SelectMany(l => new[] { l.Modification1, l.Modification2 }).Distinct()
				.Select(m => new LabileCrossLinkerModification(m)).ToArray();
		}

		public string Name { get; }
		/// <summary>The mass the linker adds to the two peptides it links.</summary>
		public double LinkerMass { get; }
		/// <summary>The name of the modification of a mono-link.</summary>
		public string MonoLink { get; }
		public LabileCrossLinkerLink[] Links { get; }
		/// <summary>The remnant modifications of all links.</summary>
		public LabileCrossLinkerModification[] Modifications { get; }

		public Modification GetMonoLinkModification()
		{
			return Tables.Modifications[MonoLink];
		}

		/// <summary>The remnant modifications, which a peptide carries where the linker fell apart.</summary>
		public Modification[] GetUnlinkedModifications()
		{
			return Modifications.Select(m => Tables.Modifications[m.Modification]).ToArray();
		}

		/// <summary>The mass a mono-link adds beyond the linker itself, i.e. the hydrolysis.</summary>
		public double[] GetMonoLinkExtraMassDifferences()
		{
			return new[] { GetMonoLinkModification().DeltaMass - LinkerMass };
		}

		/// <summary>The mass of the linker that the two remnants of the link don't carry.</summary>
		public double GetMassDeficitForLink(LabileCrossLinkerLink link)
		{
			return LinkerMass - Tables.Modifications[link.Modification1].DeltaMass - Tables.Modifications[link.Modification2].DeltaMass;
		}

		public bool IsLinkModification(string modification)
		{
			return Modifications.Any(m => m.Modification == modification);
		}

		/// <summary>
		/// Whether two peptides, given the indices of the modifications they carry, bear the two
		/// remnants of one of the links.
		/// </summary>
		public bool IsValidLink(IList<int> modifications1, IList<int> modifications2)
		{
			foreach (LabileCrossLinkerLink link in Links)
			{
				int m1 = Tables.Modifications[link.Modification1].Index;
				int m2 = Tables.Modifications[link.Modification2].Index;
				if ((modifications1.Contains(m1) && modifications2.Contains(m2)) ||
					(modifications1.Contains(m2) && modifications2.Contains(m1)))
				{
					return true;
				}
			}
			return false;
		}
	}
}
