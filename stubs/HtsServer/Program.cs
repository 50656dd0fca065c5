// Stand-in for the maker's back-end servers (update, account, strategy, notice, mobile relay).
// Listens on 127.0.0.1 only; see ServerHost.
HtsServer.ServerHost.Build(args).Run();
