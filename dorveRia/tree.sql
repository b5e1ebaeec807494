CREATE TABLE tree (
	id text,
	parent_id text,
	html text,
	icon text,
	level_index text,
	expanded text
);
