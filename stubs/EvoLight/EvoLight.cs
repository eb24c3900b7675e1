// Stand-in for the EvoLight game client (built on OTClientV8, outside this project): it only says where it started.
static class EvoLight { static void Main() { System.Console.WriteLine("EvoLight stand-in started in " + System.Environment.CurrentDirectory); } }
