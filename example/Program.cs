// Does the calling CAD program's part: passes kind, days, version, isCommand (true/false) and role
// from the command line to the reminder check.
new IjChkLimit.CsPubFunc().FuncCheckLimit(args[0], args[1], int.Parse(args[2]), bool.Parse(args[3]), args[4]);
