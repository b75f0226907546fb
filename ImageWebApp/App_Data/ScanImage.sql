-- ImageWebApp database (PostgreSQL): the scanned image table, one partition a month, and the query procedure.
create table ScanImage (
    BatchNo varchar(50),
    Awb varchar(50),
    FileName varchar(260),
    ImageType varchar(20),
    UploadDtm timestamp,
    ScanStation varchar(20),
    Partition smallint not null
) partition by list (Partition);

do $$
begin
    for m in 1..12 loop
        execute format('create table ScanImage%s partition of ScanImage for values in (%s)', m, m);
    end loop;
end $$;

create index ix_ScanImage_Awb on ScanImage (Awb);

-- Page currPage (from 1) of the matching rows, newest upload first; '' (or 'ALL' for awbType) matches any.
create procedure sp_img_QueryScanImage(awb varchar, awbType varchar, queryOrg varchar, beginDate varchar,
    endDate varchar, currPage int, recordsPerPage int, inout totalRecords int, inout result refcursor default null)
language plpgsql as $$
#variable_conflict use_variable
begin
    create temp table if not exists matched on commit drop as
        select * from ScanImage s
        where (awb = '' or s.Awb = awb)
          and (awbType = 'ALL' or s.ImageType = awbType)
          and (queryOrg = '' or s.ScanStation = queryOrg)
          and (beginDate = '' or s.UploadDtm >= beginDate::timestamp)
          and (endDate = '' or s.UploadDtm <= endDate::timestamp);
    select count(*) into totalRecords from matched;
    open result for select * from matched order by UploadDtm desc
        limit recordsPerPage offset (currPage - 1) * recordsPerPage;
end $$;
