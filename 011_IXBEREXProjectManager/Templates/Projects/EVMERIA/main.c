/* $projectname$ */
void main(void)
{
    while (1)
    {
    }
}
