/*
 * Runs the setup program with /? and checks it exits 0 listing the /passwords-stdin and /package
 * switches.
 */
using Xunit;

namespace Octopus.Tests
{
    public class AideTests
    {
        [Fact]
        public void AideAfficheLesCommutateursEtSortAvecZero()
        {
            Sortie s = Outils.Installeur(null, "/?");
            Assert.Equal(0, s.Code);
            Assert.Contains("/passwords-stdin", s.Texte);
            Assert.Contains("/package <zip>", s.Texte);
        }
    }
}
