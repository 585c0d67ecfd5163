// The App's files use System.IO as the other projects of this solution have it: as an implicit
// using. The WPF SDK leaves it out of a WPF project's implicit usings, so it is given here.
global using System.IO;
