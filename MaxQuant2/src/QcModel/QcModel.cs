/*
 * Declares the QC descriptors Labeling, Preparation and QcTemplate; QcTemplate's explicit values
 * fix each template's number, with unknown as zero.
 */
using BasicLib.Forms;
using BasicLib.Util;
using Utils;
using Utils.Util;

namespace MaxQuant2.QcModel
{
    public enum Labeling
    {
        none, silac, labelfree
    }

    public enum QcTemplate
    {
        unknown = 0, fullproteome = 1, phospho = 2, pulldown = 3, SuperSILAC = 4
    }

    public enum Preparation
    {
        singlerun, fraction
    }
}
