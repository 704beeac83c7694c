-- Stands in for SQL Server: stored procedure spInsertLog(@source, @level, @message).
INSERT INTO log (source, level, message, time) VALUES (@source, @level, @message, datetime('now'));
