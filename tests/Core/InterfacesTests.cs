/*
 * Checks two parameter helpers. ExtractPort gives the text after the colon of a host:port address
 * and null when there is no colon. DnsMigratorParameters takes zone lists separated by comma and
 * space, matches names without regard to case, and counts secondary zones as selected.
 */
using System;
using ForeignMigratorCore;
using Xunit;

namespace Tests.Core
{
    public class InterfacesTests
    {
        [Fact]
        public void DatabasePortIsReadFromTheAddress()
        {
            Assert.Equal("3306", DatabaseMigratorParameters.ExtractPort("db.example.test:3306"));
            Assert.Null(DatabaseMigratorParameters.ExtractPort("db.example.test"));
        }

        [Fact]
        public void DnsZonesListedWithSpacesAreSelected()
        {
            DnsMigratorParameters pars = new DnsMigratorParameters();
            pars.SetSelectedZones("a.test, B.test");
            pars.SetSecondaryZones("c.test, d.test");
            Assert.True(pars.IsDomainSelected("b.test"));
            Assert.True(pars.IsDomainSelected("d.test"));
            Assert.False(pars.IsDomainSelected("e.test"));
            Assert.True(pars.IsMigrateAsSecondary("d.test"));
            // GetSelectedDomains lists only the zones from SetSelectedZones, with spaces dropped
            // and the original case kept, in no fixed order. An ordinal sort puts "B.test" before
            // "a.test" because capital letters have lower codes.
            string[] selected = pars.GetSelectedDomains().Split(',');
            Array.Sort(selected, StringComparer.Ordinal);
            Assert.Equal(new[] { "B.test", "a.test" }, selected);
        }
    }
}
