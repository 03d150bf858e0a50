using System.Runtime.CompilerServices;

// The test project reaches the desktop's internal non-WPF classes (the mount report smoke's fixture
// gateway, the preview fixtures).
[assembly: InternalsVisibleTo("QuavaNor.DraroDex.Tests")]
