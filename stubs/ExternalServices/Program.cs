// Stand-in for the outside services (AutoReg, VIS, assessment repository, PayValue, payment
// normalisation, integration and webhook receivers); see StubServer.
ExternalServices.StubServer.Build(args).Run();
