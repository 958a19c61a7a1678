-- The try of the mail service (README): SMTP through the stand-in, the dovecot test mailbox as a
-- mailbox that registers mail from @allowed.test in the book EMAILTRYBOOK and answers other senders.
REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('SMTPSERVER', '127.0.0.1:2525'), ('IMAPPORT', '143');
-- the default outbox, <DOCROOT>/email/outbox (the tests point it elsewhere)
DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'OUTBOXDIRECTORY';
DELETE FROM ITEM WHERE ITEMTYPE_KEY = 'EMAIL';
DELETE FROM EMAILFOLDER;
REPLACE INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, ITEMTYPE_KEY2, TITLE) VALUES ('EMAILTRYBOOK', 'CONTAINERMENU', 'CONTAINER', 'DOCUMENT', 'Mail try');
INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, TITLE, EMAIL1, TEXT1, TEXT2, TEXT3, TEXT4, TEXT8, BOL1, BOL3)
  VALUES ('EMAILTRYMAILBOX', 'EMAILMENU', 'EMAIL', 'Try mailbox', 'ixvidex@dorneno.test', '127.0.0.1', 'ixvidex', 'ixvidex-secret', 'EMAILTRYBOOK', '@allowed.test', '1', '1');
