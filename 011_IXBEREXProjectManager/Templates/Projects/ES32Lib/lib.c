/* $projectname$ */
int $projectname$_version(void)
{
    return 1;
}
