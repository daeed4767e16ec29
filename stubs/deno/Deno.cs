// Stand-in for Deno, for running VidPull here only: it is just there to be found, and says a version.
Console.WriteLine("deno 2.0.0 (stand-in)");
