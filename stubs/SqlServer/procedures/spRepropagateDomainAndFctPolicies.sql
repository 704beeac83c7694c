-- Stands in for SQL Server: stored procedure spRepropagateDomainAndFctPolicies(@domain_id).
-- Each device of the domain takes the policy of its container.
UPDATE Devices SET policy = (SELECT policy FROM group_container WHERE group_container.id = Devices.group_container_id)
    WHERE domain_id = @domain_id;
