using System.Runtime.CompilerServices;

[assembly: log4net.Config.XmlConfigurator]
[assembly: InternalsVisibleTo("usb-desk-check-in-cs.Tests")]
