/*
 * Holds one peptide hit from a search-engine result: sequence, score, protein indices and optional
 * modifications, built either from a pre-split field array or from a tab-separated line.
 * MassErrorPpm is derived from the stored mass and mass difference, and Dispose drops the
 * references.
 */
using System;
using MsLib.Data;

namespace MaxQuant2.Parser
{
  public class SearchEnginePeptide2
  {
    public SearchEnginePeptide2(string[] peptideInfo, int[] proteinIndex)
    {
      // Only fields 1, 2, 4 and 7 are used; Modifications stays null with this constructor.
      mass = Double.Parse(peptideInfo[1]);
      this.Sequence = peptideInfo[4].ToUpper();

      Score = (float)Double.Parse(peptideInfo[7]);

      ProteinIndex = proteinIndex;
      deltaMass = (float)Double.Parse(peptideInfo[2]);
    }

    public SearchEnginePeptide2(string line, ProteinSet proteinSet)
    {
      var split = line.Split('\t');

      Sequence = split[0];
      Score = (float)Double.Parse(split[1]);
      mass = Double.Parse(split[2]);
      deltaMass = (float)Double.Parse(split[3]);
      Modifications = new PeptideModificationState(split[4]);

      // Strips the outer quotes and splits on quote-semicolon-quote, so "\"P1\";\"P2\"" gives P1
      // and P2; with a null proteinSet the indices stay 0.
      var proteins = split[5].Substring(1, split[5].Length - 2).Split(new[] { "\";\"" }, StringSplitOptions.None);
      ProteinIndex = new int[proteins.Length];
      if (proteinSet != null)
      {
        for (var i = 0; i < proteins.Length; i++)
        {
          ProteinIndex[i] = proteinSet.GetIndex(proteins[i]);
        }
      }
    }

    public string Sequence { get; private set; }
    public int[] ProteinIndex { get; private set; }
    public float Score { get; set; }
    public PeptideModificationState Modifications { get; set; }

    private readonly double mass;
    private readonly float deltaMass;
    public double MassErrorPpm
    {
      // E.g. a delta of 0.001 on mass 1000 gives 1 ppm; a mass of 0 yields infinity or NaN rather
      // than an exception.
      get { return deltaMass / mass * 1e6; }
    }

    public void Dispose()
    {
      if (this.Sequence != null)
        this.Sequence = null;
      if(this.Modifications != null)
      {
        this.Modifications.Dispose();
        this.Modifications = null;
      }
      this.ProteinIndex = null;
    }
  }
}
