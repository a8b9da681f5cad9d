-- First-run rows the server start needs: the system, the primary server, the primary zone and a
-- local administrator (user name admin, password admin) in that zone. The server configuration
-- names the system and server ids. The password is stored as the local identity source hashes
-- it: SHA-256 over UTF-8 of '4a696d2053686570617264' + password + system id.

INSERT INTO [System] ([Id], [Secret])
VALUES ('10000000-0000-4000-8000-000000000001', 0x6f1d2a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f7);

INSERT INTO [Server] ([ID], [Parent], [Name], [Type], [FQDN], [IP], [Version], [Maintenance])
VALUES ('10000000-0000-4000-8000-000000000002', '10000000-0000-4000-8000-000000000001', 'primary', 1, 'localhost', '127.0.0.1', '3.9.2923.5397', 0);

INSERT INTO [Zones] ([ID], [Parent], [Name], [Enabled], [VirtualHost], [Secret], [Kind])
VALUES ('10000000-0000-4000-8000-000000000003', '10000000-0000-4000-8000-000000000001', 'Default', 1, 'localhost',
	0x0a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f9, 128);

INSERT INTO [dbo].[User] ([ID], [Parent], [Username], [Password], [DisplayName])
VALUES ('10000000-0000-4000-8000-000000000004', '10000000-0000-4000-8000-000000000003', 'admin',
	0xf84a809cab662534f21ec7c3c6060fdf628bbb73e454e7514fc87eb2f1ad062f, 'Administrator');
