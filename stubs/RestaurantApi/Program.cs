// Stands in for the restaurant REST API that the WPF client talks to; the routes are in ApiServer.cs.
RestaurantApi.ApiServer.Build(args).Run();
