// Stand-in S2 for the Talrolia desktop client (gui/Talrolia.dll): records that and how it was
// started, one line (time and arguments) in started.txt beside the dll, then exits.
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "started.txt"),
    $"{DateTime.Now:O} {string.Join(' ', args)}".TrimEnd() + Environment.NewLine);
