-- Pulse's database, applied at every start. Guids are text (lower case), times UTC text, TimeSpans text such as '1.00:00:00'.
create table if not exists Settings (Id integer primary key, SiteUrl text, SmtpHost text, SmtpPort integer, MailFrom text,
    IncomingMailHost text, IncomingMailPort integer, IncomingMailUser text, IncomingMailPassword text,
    ScheduledTaskRunMaxAge text, MessageArchiveTaskMaxAge text, LogMaxEntries integer);
create table if not exists AuthenticationProviders (Id text primary key, SupportsAccountSync integer, AccountSource text);
create table if not exists CdnConfigs (Id text primary key, Url text, ForDocument integer, ForVideo integer, Disabled integer default 0);
create table if not exists Tasks (Id text primary key, Name text, TaskType integer, NextRun text, Interval text, Queued integer, ExtensionIds text default '{}');
create table if not exists TaskRuns (Id text primary key, TaskId text, Started text, Ended text, Error text);
create table if not exists EntityTypes (Id integer primary key, Code text);
create table if not exists Feeds (FeedId text primary key, EntityTypeId integer);
create table if not exists FeedFilters (FeedFilterId text primary key, FeedId text);
create table if not exists FeedSources (Id text primary key, FeedFilterId text, Url text, FeedFormat text, AllowImpersonation integer, SigningKey text);
create table if not exists Pages (Id text primary key, FeedId text, ParentFeedId text, Url text, Title text, Description text, ExternalKey text, Privacy text);
create table if not exists Accounts (Id text primary key, Name text, EmailAddress text, Disabled integer default 0, FeedId text, CanViewPublicContent integer default 1);
create table if not exists LinkedAccounts (AccountId text, ProviderId text, Key text, Value text);
create table if not exists Groups (Id text primary key, Name text);
create table if not exists GroupMembers (GroupId text, AccountId text);
create table if not exists Follows (AccountId text, FeedId text);
create table if not exists NotificationSettings (Id text primary key, AccountId text, Disabled integer, DailyDigestDisabled integer, DisabledTypes text);
create table if not exists Activities (Id text primary key, Kind text, FeedId text, AuthorId text, Text text, FileId text, DueDate text, Created text, Delivered integer default 0);
create table if not exists Comments (Id text primary key, ActivityId text, AuthorId text, Text text, Created text);
create table if not exists ActivityAssignments (ActivityId text, AssignedById text, AssignedToId text);
create table if not exists ActivityDeliveries (Id text primary key, ActivityId text, FeedId text, State integer);
create table if not exists Conversations (Id text primary key);
create table if not exists ConversationMembers (ConversationId text, AccountId text);
create table if not exists DirectMessages (Id text primary key, ConversationId text, SenderId text, Text text);
create table if not exists DirectMessageDeliveries (MessageId text, AccountId text, Channel text);
create table if not exists FileVersions (Id text primary key, FileId text, ContentType text, Content blob, CdnUrl text, Status integer, StatusMessage text);
create table if not exists MailMessages (Id text primary key, ToAddress text, Subject text, Body text, Sent text);
create table if not exists LogEntries (Id integer primary key, Logged text, Message text);

insert or ignore into Settings (Id, SiteUrl, SmtpPort, MailFrom, ScheduledTaskRunMaxAge, MessageArchiveTaskMaxAge, LogMaxEntries)
    values (1, 'http://localhost:8080/', 25, 'pulse@localhost', '30.00:00:00', '365.00:00:00', 100000);
insert or ignore into Groups values ('00000000-0000-0000-0002-000000000001', 'Administrators');
insert or ignore into Accounts (Id, Name) values ('00000000-0000-0000-0003-000000000001', 'Worker');
insert or ignore into EntityTypes values (1, 'User'), (2, 'System'), (3, 'Group');
-- Pulse's recurring tasks (TaskType is PulseTaskType), due at the first start.
insert or ignore into Tasks (Id, Name, TaskType, NextRun, Interval, Queued) values
    ('00000000-0000-0000-0001-000000000001', 'DeliverPending', 10, '2000-01-01 00:00:00', '00:01:00', 0),
    ('00000000-0000-0000-0001-000000000002', 'ScheduleDailyDigests', 7, '2000-01-01 00:00:00', '1.00:00:00', 1),
    ('00000000-0000-0000-0001-000000000003', 'SendTaskReminders', 11, '2000-01-01 00:00:00', '1.00:00:00', 1),
    ('00000000-0000-0000-0001-000000000004', 'ArchiveMessageTask', 4, '2000-01-01 00:00:00', '1.00:00:00', 1),
    ('00000000-0000-0000-0001-000000000005', 'CleanupScheduledTaskRuns', 5, '2000-01-01 00:00:00', '1.00:00:00', 1),
    ('00000000-0000-0000-0001-000000000006', 'CleanLog', 14, '2000-01-01 00:00:00', '1.00:00:00', 1),
    ('00000000-0000-0000-0001-000000000007', 'IncomingMailPoll', 3, '2000-01-01 00:00:00', '00:05:00', 1),
    ('00000000-0000-0000-0001-000000000008', 'MembershipSync', 1, '2000-01-01 00:00:00', '01:00:00', 1);
