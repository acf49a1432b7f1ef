/*
 * Command-line sample for the MesClassesGeneric types: the first argument picks a mode, and Arg
 * reads the other arguments by position. "lists" parses each remaining argument as an int, adds it
 * to three lists in three forms and prints each list joined by spaces. The two mail modes fill one
 * of two EnvoiMailClass types from arguments 1 to 13 and print the string SenderAuto returns. Any
 * other first argument, or none, prints the usage text.
 */
using MesClassesGeneric;
using WindowsInput.Native;

// An argument that is left off is "".
string Arg(int i) => i < args.Length ? args[i] : "";

switch (Arg(0))
{
    case "lists":
        var ints = new dummyIntList();
        var strings = new dummyStringList();
        var keys = new dummyVkcList();
        // Skip(1) drops the mode name. int.Parse throws on any argument that is not a whole
        // number, so nothing is printed.
        foreach (var number in args.Skip(1).Select(int.Parse))
        {
            ints.Add(number);
            strings.Add(number.ToString());
            // The enum has no named members, so each key prints as its bare number.
            keys.Add((VirtualKeyCode)number);
        }
        Console.WriteLine("dummyIntList: " + string.Join(" ", ints));
        Console.WriteLine("dummyStringList: " + string.Join(" ", strings));
        Console.WriteLine("dummyVkcList: " + string.Join(" ", keys));
        break;
    case "SendEmail":
        // PORT and SECURITY go through ushort.Parse, so each must be a number from 0 to 65535. An
        // argument that is left off becomes "", and Parse throws on it.
        Console.WriteLine(new SendEmail.EnvoiMailClass
        {
            Serversmtp = Arg(1), Port = ushort.Parse(Arg(2)), Security = ushort.Parse(Arg(3)), Sender = Arg(4),
            Toaddress = Arg(5), Ccaddress = Arg(6), Cciaddress = Arg(7), Subject = Arg(8), Msgtxt = Arg(9),
            Msghtml = Arg(10), Username = Arg(11), Password = Arg(12), Attachement = Arg(13),
        }.SenderAuto());
        break;
    case "SendMailSecure":
        Console.WriteLine(new SendMailSecure.EnvoiMailClass
        {
            ServerSmtp = Arg(1), Port = ushort.Parse(Arg(2)), Security = ushort.Parse(Arg(3)), Sender = Arg(4),
            ToAddress = Arg(5), CcAddress = Arg(6), CciAddress = Arg(7), Subject = Arg(8), Msgtxt = Arg(9),
            Msghtml = Arg(10), Username = Arg(11), Password = Arg(12), Attachement = Arg(13),
        }.SenderAuto());
        break;
    default:
        Console.WriteLine("usage: SendEmail|SendMailSecure SERVER PORT SECURITY FROM TO CC BCC SUBJECT TEXT HTML [USERNAME PASSWORD [ATTACHMENT]]");
        Console.WriteLine("       lists NUMBER...");
        break;
}
