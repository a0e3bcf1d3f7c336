using System.Runtime.CompilerServices;

// The tests (tests/WCF.Tests) call the service's internal classes, such as CrystalReport.
[assembly: InternalsVisibleTo("WCF.Tests")]
