/*
 * Holds the lookup tables and constant scores that de novo scoring reads. Single-residue masses
 * and letters come in general, N-terminal and C-terminal variants, and there are di-residue
 * masses, letters and indices. The constructor stores each array by reference without copying it,
 * so the tables stay shared with whoever built them. Apart from termScore, every field is readonly
 * after construction.
 */
namespace MaxQuant2.Denovo
{
    public class DenovoScore
    {
        /// <summary>
        /// aamass and aalett are read together, and so are the N-terminal and C-terminal pairs
        /// below.
        /// </summary>
        internal readonly double[][] aamass;
        internal readonly string[][] aalett;

        /// <summary>
        /// dimass, dilett and diind form one matching set of di-residue tables.
        /// </summary>
        internal readonly double[][] dimass;
        internal readonly string[][] dilett;
        internal readonly int[][][] diind;

        internal readonly double[][] aamassNterm;
        internal readonly string[][] aalettNterm;

        internal readonly double[][] aamassCterm;
        internal readonly string[][] aalettCterm;

        /// <summary>
        /// These are the fixed scores for one-step moves (general, N-terminal and C-terminal) and
        /// for two-step moves.
        /// </summary>
        internal readonly double oneStepScore;
        internal readonly double oneStepScoreNterm;
        internal readonly double oneStepScoreCterm;
        internal readonly double twoStepScore;

        /// <summary>
        /// termScore is the only field that is not readonly, so internal code can change it after
        /// construction.
        /// </summary>
        internal double termScore;

        internal DenovoScore(double[][] aamass, string[][] aalett,
            double[][] aamassNterm, string[][] aalettNterm,
            double[][] aamassCterm, string[][] aalettCterm,
            double[][] dimass, string[][] dilett, int[][][] diind, 
            double oneStepScore, double oneStepScoreNterm, double oneStepScoreCterm, double twoStepScore, double termScore)
        {
            this.aamass = aamass; 
            this.aalett = aalett;

            this.aamassNterm = aamassNterm; 
            this.aalettNterm = aalettNterm;

            this.aamassCterm = aamassCterm; 
            this.aalettCterm = aalettCterm;

            this.dimass = dimass; 
            this.dilett = dilett; 
            this.diind = diind;
                            
            this.oneStepScore = oneStepScore;
            this.oneStepScoreNterm = oneStepScoreNterm;
            this.oneStepScoreCterm = oneStepScoreCterm;
            this.twoStepScore = twoStepScore;
            this.termScore = termScore;
        }
    }
}
