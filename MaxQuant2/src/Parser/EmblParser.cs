/*
 * Reads an EMBL-style flat file line by line and hands one EmblEntry per record to the
 * HandleEmblEntry callback given at construction. Parse stores each non-sequence line as a code
 * column plus its content, gathers the text after an SQ line into a DnaSequence, and on a "//"
 * line builds the entry, calls the callback and resets all three buffers. The taxon id comes from
 * the first FT db_xref taxon qualifier, and EmblEntry reports the length and base counts of the
 * stored sequence.
 */
using MsLib.Genome;
using System;
using System.Collections.Generic;
using System.IO;

namespace MaxQuant2.Parser
{
  public class EmblEntry
  {
    private readonly DnaSequence sequence;
    /// <summary>
    /// Holds -1 when the record had no taxon cross-reference, as returned by GetTaxId.
    /// </summary>
    private readonly int taxId;

    public EmblEntry(DnaSequence sequence, int taxId)
    {
      this.sequence = sequence;
      this.taxId = taxId;
    }

    public int TaxId
    {
      get { return taxId; }
    }

    public int Length
    {
      get { return sequence.Length; }
    }

    /// <summary>
    /// Scans the whole sequence on every read, ignoring case; ambiguity codes such as N fall in
    /// neither this count nor AtCount, so the two together can be less than Length.
    /// </summary>
    public int GcCount
    {
      get
      {
        var gcCount = 0;
        for (var i = 0; i < sequence.Length; i++)
        {
          var nt = char.ToUpper(sequence[i]);
          if (nt == 'G' || nt == 'C') gcCount++;
        }

        return gcCount;
      }
    }

    public int AtCount
    {
      get
      {
        var atCount = 0;
        for (var i = 0; i < sequence.Length; i++)
        {
          var nt = char.ToUpper(sequence[i]);
          if (nt == 'A' || nt == 'T') atCount++;
        }

        return atCount;
      }
    }
  }

  public class EmblParser
  {
    private readonly string filename;
    private readonly HandleEmblEntry process;

    public EmblParser(string filename, HandleEmblEntry process)
    {
      this.filename = filename;
      this.process = process;
    }

    public void Parse()
    {
      var suffixes = new List<string>();
      var lines = new List<string>();

      var sequence = new DnaSequence();

      var reader = new StreamReader(filename);
      string line;
      var parseSequence = false;

      while ((line = reader.ReadLine()) != null)
      {
        // Spacer lines are dropped before the terminator check, so they never reach the buffers.
        if (line.StartsWith("XX"))
          continue;

        if (line.Trim().Equals("//"))
        {
          var entry = Parse(suffixes.ToArray(), lines.ToArray(), sequence);
          process(entry);

          suffixes.Clear();
          lines.Clear();
          // A new DnaSequence is created instead of clearing the old one, because the entry just
          // handed to the callback still holds that instance.
          sequence = new DnaSequence();

          parseSequence = false;
          continue;
        }

        string suffix;
        string content;

        // The code sits in the first five columns, so "FT   /db_xref=..." gives suffix "FT" and
        // content "/db_xref=...".
        if (line.Length >= 5)
        {
          suffix = line.Substring(0, 5).Trim();
          content = line.Substring(5);
        }
        else
        {
          suffix = line;
          content = "";
        }

        // Sequence lines keep at most 65 characters after the code column, with spaces removed.
        // Substring(5) throws on lines shorter than five characters.
        if (parseSequence)
        {
          content = line.Substring(5).Trim();
          content = content.Substring(0, Math.Min(65, content.Length)); 
          content = content.Replace(" ", "");
          sequence.Append(content);
        }
        else
        {
          suffixes.Add(suffix);
          lines.Add(content);
        }

        // Sequence lines begin with blank columns, so their empty suffix keeps the flag set; the
        // SQ header itself was stored as a normal line because the flag is raised only after it.
        if (suffix.Equals("SQ"))
        {
          parseSequence = true;
        }
        else if (suffix.Length > 0)
          parseSequence = false;
      }
      reader.Close();
    }

    private static EmblEntry Parse(string[] suffixes, string[] lines, DnaSequence sequence)
    {
      var taxId = GetTaxId(suffixes, lines);
      var entry = new EmblEntry(sequence, taxId);

      return entry;
    }

    private static int GetTaxId(string[] suffixes, string[] lines)
    {
      for (var i = 0; i < suffixes.Length; i++)
      {
        if (suffixes[i].Equals("FT"))
        {
          var line = lines[i].Trim();
          // The prefix is 16 characters long, so "/db_xref=\"taxon:9606\"" loses it and its
          // closing quote, and 9606 is parsed.
          if (line.StartsWith("/db_xref=\"taxon:"))
          {
            line = line.Substring(16);
            line = line.Substring(0, line.Length - 1);

            return int.Parse(line);
          }
        }
      }

      return -1;
    }
  }
}
